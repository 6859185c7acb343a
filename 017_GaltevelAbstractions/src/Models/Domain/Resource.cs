using Galtevel.Abstractions.Models.Domain.Constants;

namespace Galtevel.Abstractions.Models.Domain;

/// <summary>One resource of the library: a file or folder on disk.</summary>
public record Resource
{
    public int Id { get; set; }
    public string? Path { get; set; }
    public int? ParentId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? PlayedAt { get; set; }

    /// <summary>True when the resource points at a file or folder that exists on this machine.</summary>
    public bool HasLocalPath => !string.IsNullOrEmpty(Path) && (File.Exists(Path) || Directory.Exists(Path));
}

/// <summary>A file (or other item) of a resource that can be played or opened.</summary>
public record PlayableItem
{
    public DataOrigin Origin { get; set; }
    public string? Key { get; set; }
    public string? DisplayName { get; set; }
}

/// <summary>Which files of a resource are playable: extensions and an optional file-name pattern.</summary>
public record ResourceProfilePlayableFileOptions
{
    public List<string>? Extensions { get; set; }
    public string? FileNamePattern { get; set; }

    /// <summary>True when the options in effect come from a profile the user set, not the defaults.</summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool UserOverrideActive { get; set; }
}
