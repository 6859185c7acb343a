/*
 * Builds StandardValue instances tagged with the matching StandardValueType and normalises input
 * on the way in: strings are trimmed and collections lose blank entries. Nullable overloads return
 * null instead of a wrapper when given null. The string and list builders instead wrap a null
 * payload, which IsEmpty then reports as empty. Params overloads turn their arguments into a list
 * and delegate to the list overload, so filtering is kept in one place.
 */
using System.Collections.Generic;
using System.Linq;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.StandardValue.Models.Domain;

namespace Galtevel.Modules.StandardValue.Components;

public static class StandardValueFactory
{
    public static StandardValue<string> String(string value)
    {
        // Trimming happens before any IsEmpty check, so "  " is stored as "" and counts as empty.
        return new StandardValue<string>(StandardValueType.String, value?.Trim());
    }

    public static StandardValue<List<string>> ListString(List<string> value)
    {
        // Removes null and empty strings but keeps whitespace-only ones, which are not trimmed, so
        // {"a", "", null, " "} yields {"a", " "}.
        return new StandardValue<List<string>>(StandardValueType.ListString,
            value?.Where(s => !string.IsNullOrEmpty(s)).ToList());
    }

    public static StandardValue<List<string>> ListString(params string[] values)
    {
        return ListString(values.ToList());
    }

    public static StandardValue<decimal> Decimal(decimal value)
    {
        return new StandardValue<decimal>(StandardValueType.Decimal, value);
    }

    public static StandardValue<decimal>? Decimal(decimal? value)
    {
        // A null input gives no wrapper at all rather than one holding 0, so callers must handle a
        // null result.
        if (value == null) return null;
        return new StandardValue<decimal>(StandardValueType.Decimal, value.Value);
    }

    public static StandardValue<LinkValue> Link(string? text, string url)
    {
        return new StandardValue<LinkValue>(StandardValueType.Link, new LinkValue(text, url));
    }

    public static StandardValue<LinkValue> Link(LinkValue value)
    {
        return new StandardValue<LinkValue>(StandardValueType.Link, value);
    }

    public static StandardValue<bool> Boolean(bool value)
    {
        return new StandardValue<bool>(StandardValueType.Boolean, value);
    }

    public static StandardValue<bool>? Boolean(bool? value)
    {
        if (value == null) return null;
        return new StandardValue<bool>(StandardValueType.Boolean, value.Value);
    }

    public static StandardValue<System.DateTime> DateTime(System.DateTime value)
    {
        return new StandardValue<System.DateTime>(StandardValueType.DateTime, value);
    }

    public static StandardValue<System.DateTime>? DateTime(System.DateTime? value)
    {
        if (value == null) return null;
        return new StandardValue<System.DateTime>(StandardValueType.DateTime, value.Value);
    }

    public static StandardValue<System.TimeSpan> Time(System.TimeSpan value)
    {
        return new StandardValue<System.TimeSpan>(StandardValueType.Time, value);
    }

    public static StandardValue<System.TimeSpan>? Time(System.TimeSpan? value)
    {
        if (value == null) return null;
        return new StandardValue<System.TimeSpan>(StandardValueType.Time, value.Value);
    }

    public static StandardValue<List<List<string>>> ListListString(List<List<string>> value)
    {
        // Keeps only inner lists with at least one element and leaves their entries unfiltered, so
        // [["a"],[],[""]] becomes [["a"],[""]].
        return new StandardValue<List<List<string>>>(StandardValueType.ListListString,
            value?.Where(l => l.Any()).ToList());
    }

    public static StandardValue<List<List<string>>> ListListString(params List<string>[] values)
    {
        return ListListString(values.ToList());
    }

    public static StandardValue<List<TagValue>> ListTag(List<TagValue> value)
    {
        // A tag is kept only when its Name is non-empty; its Group is not checked.
        return new StandardValue<List<TagValue>>(StandardValueType.ListTag,
            value?.Where(t => !string.IsNullOrEmpty(t.Name)).ToList());
    }

    public static StandardValue<List<TagValue>> ListTag(params TagValue[] values)
    {
        return ListTag(values.ToList());
    }

    public static StandardValue<List<TagValue>> ListTag(params (string group, string name)[] values)
    {
        // Each tuple becomes a TagValue built from group then name, and the same Name filter then
        // applies.
        return ListTag(values.Select(v => new TagValue(v.group, v.name)).ToList());
    }
}
