using Galtevel.Abstractions.Models.Domain;

namespace Galtevel.Service.Components.Federation;

/// <summary>
/// One page of a resource's browser files; NextOffset is set while HasMore. Filtered is true when
/// configured extensions limit the listing.
/// </summary>
public sealed record ManagedBrowserFilesPage(
    IReadOnlyList<PlayableItem> Items,
    int Offset,
    int? NextOffset,
    bool HasMore,
    bool Filtered);
