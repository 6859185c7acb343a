/*
 * Defines two EF Core row records: a resource found by its path, and a resource profile that keeps
 * its search and settings as JSON text. [Key] makes Id the primary key of each.
 */
using System.ComponentModel.DataAnnotations;

namespace Galtevel.Abstractions.Models.Db;

public record ResourceDbModel
{
    [Key]
    public int Id { get; set; }
    public string Path { get; set; } = "";
    /// <summary>
    /// ParentId is nullable, so a row may have no parent.
    /// </summary>
    public int? ParentId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// PlayedAt and LastPlayedItem are both nullable, so a row may carry neither.
    /// </summary>
    public DateTime? PlayedAt { get; set; }
    public string? LastPlayedItem { get; set; }
}

/// <summary>
/// A resource profile: settings (enhancer, playable files, properties) for the resources its
/// search matches.
/// </summary>
public record ResourceProfileDbModel
{
    [Key]
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>
    /// The search and the three settings groups are each stored as a serialized JSON string, and
    /// any of them may be null.
    /// </summary>
    public string? SearchJson { get; set; }
    public int? ScopeId { get; set; }
    public string? EnhancerSettingsJson { get; set; }
    public string? PlayableFileSettingsJson { get; set; }
    public string? PropertySettingsJson { get; set; }
    public string? OpeningMode { get; set; }
    public string? SourceDeviceId { get; set; }
    public string? SourceLibraryEpoch { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
