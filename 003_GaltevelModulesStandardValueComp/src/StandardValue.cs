/*
 * Pairs a payload with its StandardValueType tag and judges emptiness by the payload's runtime
 * shape.
 */
using System.Collections.Generic;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.StandardValue.Models.Domain;

namespace Galtevel.Modules.StandardValue.Components;

public record StandardValue<T>(StandardValueType Type, T Value)
{
    public object AsObject() => Value!;

    /// <summary>
    /// Value types such as decimal, bool, DateTime and TimeSpan reach the default arm, so they
    /// never count as empty.
    /// </summary>
    public bool IsEmpty => Value switch
    {
        null => true,
        string str => string.IsNullOrEmpty(str),
        List<string> list => list.Count == 0,
        List<List<string>> twoDList => twoDList.Count == 0,
        List<TagValue> tagList => tagList.Count == 0,
        // LinkValue has IsEmpty property
        LinkValue linkValue => linkValue.IsEmpty,
        _ => false
    };
};
