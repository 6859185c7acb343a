/*
 * Defines a cover source with an origin and a priority. A caller checks AppliesTo and GetStatus,
 * fetches covers as an optional list of strings, and invalidates cached data by resource id.
 */
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Models.Domain.Constants;

namespace Galtevel.Abstractions.Services;

/// <summary>A source of cover images for resources.</summary>
public interface ICoverProvider
{
    DataOrigin Origin { get; }
    int Priority { get; }
    bool AppliesTo(Resource resource);
    DataStatus GetStatus(Resource resource);
    Task<List<string>?> GetCoversAsync(Resource resource, CancellationToken ct);
    Task InvalidateAsync(int resourceId);
}
