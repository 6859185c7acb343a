namespace Galtevel.Service.Models.Input;

/// <summary>
/// Editable form of a scope profile.
/// </summary>
public sealed record ResourceScopeInput(
    string Name,
    ResourceSearchInputModel Search,
    string? SourceDeviceId = null,
    string? SourceLibraryEpoch = null,
    int? ExpectedRevision = null);
