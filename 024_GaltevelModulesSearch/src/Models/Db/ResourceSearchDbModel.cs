/*
 * Stored shape of a saved resource search. It is a tree in which a group combines its nested
 * groups and its filters with its combinator, which defaults to And. Every field is nullable or
 * defaulted, so a partial JSON object still loads.
 */
using Galtevel.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Search.Models.Db;

/// <summary>A resource search as it is stored (JSON): device scopes, filter group, keyword and tags.</summary>
public record ResourceSearchDbModel
{
    public string? Owner { get; set; }
    public string[]? DeviceIds { get; set; }
    public ResourceSearchFilterGroupDbModel? Group { get; set; }
    public string? Keyword { get; set; }
    public List<ResourceTag>? Tags { get; set; }
}

public record ResourceSearchFilterGroupDbModel
{
    /// <summary>
    /// A disabled group or filter stays stored but can be switched off without being deleted.
    /// </summary>
    public bool Disabled { get; set; }
    public SearchCombinator Combinator { get; set; } = SearchCombinator.And;
    public List<ResourceSearchFilterGroupDbModel>? Groups { get; set; }
    public List<ResourceSearchFilterDbModel>? Filters { get; set; }
}

public record ResourceSearchFilterDbModel
{
    /// <summary>
    /// Pool and id together name the property; both are nullable, so an unfinished filter still
    /// round-trips.
    /// </summary>
    public PropertyPool? PropertyPool { get; set; }
    public int? PropertyId { get; set; }
    public SearchOperation? Operation { get; set; }
    public string? Value { get; set; }
    public bool Disabled { get; set; }
}
