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

    /// <summary>Property values by pool, then by property id.</summary>
    public Dictionary<int, Dictionary<int, Property>>? Properties { get; set; }

    /// <summary>True when the resource points at a file or folder that exists on this machine.</summary>
    public bool HasLocalPath => !string.IsNullOrEmpty(Path) && (File.Exists(Path) || Directory.Exists(Path));

    /// <summary>One property of a resource: its values from each scope.</summary>
    public record Property
    {
        public List<PropertyValue>? Values { get; set; }

        public record PropertyValue
        {
            public int Scope { get; set; }
            public object? Value { get; set; }
            public object? BizValue { get; set; }
        }
    }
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

/// <summary>An external player a resource profile offers.</summary>
public record MediaLibraryPlayer
{
    public string? ExecutablePath { get; set; }
}

/// <summary>The players a resource profile sets for the resources it matches.</summary>
public record ResourceProfilePlayerOptions
{
    public List<MediaLibraryPlayer>? Players { get; set; }
}
