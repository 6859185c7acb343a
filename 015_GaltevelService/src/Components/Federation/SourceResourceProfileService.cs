/*
 * Lists the resource profile sources, reports a source's info, and answers the reads properties,
 * filter-value, search-resolve and preview. A caller that passes a library epoch differing from
 * the source's current one gets a 409 LibraryEpochChanged. Local reads are built from the feed's
 * built-in properties and the Resources table. Device reads are forwarded as "resourceProfile."
 * operations, and their JSON bodies are deserialized into the requested type.
 */
using Bootstrap.Models.ResponseModels;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.Federation.Identity;
using Galtevel.Modules.Federation.Security;
using Galtevel.Modules.Property;
using Galtevel.Modules.Property.Extensions;
using Galtevel.Modules.Property.Models.View;
using Galtevel.Modules.RemoteAccess.Abstractions.Models;
using Galtevel.Modules.RemoteAccess.Abstractions.Services;
using Galtevel.RenviRix.Business;
using Galtevel.Service.Components.Federation.MetadataReplicas;
using Galtevel.Service.Models.Input;
using Galtevel.Service.Models.View;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galtevel.Service.Components.Federation;

/// <summary>
/// The libraries a resource profile can take its resources from: this one and each managed device.
/// A read of this library is answered here; a read of a device is sent to that device, which
/// answers it from its own library the same way.
/// </summary>
public sealed class SourceResourceProfileService(GaltevelDbContext db, INodeIdentityProvider identities,
    IManagedServerService servers, ManagedLibraryService library)
{
    /// <summary>The properties this library's resources can be searched by: the built-in ones its metadata feed sends.</summary>
    private static readonly PropertyViewModel[] Properties = [.. MetadataSourceFeed.Properties.Select(p => p.ToViewModel())];

    public async Task<IReadOnlyList<ResourceProfileSourceViewModel>> SourcesAsync(CancellationToken ct)
    {
        var identity = await identities.GetAsync(ct);
        // This library always comes first, active and of kind "local".
        var sources = new List<ResourceProfileSourceViewModel> { new(identity.NodeId, identity.Name, identity.LibraryEpoch, true, "local") };
        foreach (var server in (await servers.GetAsync(ct)).Servers)
        {
            try
            {
                var info = await library.RemoteInfoAsync(server.ServerId, ct);
                sources.Add(new(server.ServerId, info.Name, info.LibraryEpoch, server.State == ManagedServerState.Active, "managed"));
            }
            catch (FederationAccessException) { sources.Add(new(server.ServerId, server.Name, "", false, "managed")); }
        }
        return sources;
    }

    public async Task<ResourceProfileSourceInfo> InfoAsync(string deviceId, string? libraryEpoch, CancellationToken ct)
    {
        var identity = await identities.GetAsync(ct);
        // The info of a device is read from that device.
        var remote = deviceId == identity.NodeId ? null : await library.RemoteInfoAsync(deviceId, ct);
        var info = remote is null
            ? new ResourceProfileSourceInfo(identity.NodeId, identity.Name, identity.LibraryEpoch)
            : new ResourceProfileSourceInfo(remote.ServerId, remote.Name, remote.LibraryEpoch);
        Expect(info.LibraryEpoch, libraryEpoch);
        return info;
    }

    /// <summary>Reads <paramref name="operation"/> of the source's library as the response <typeparamref name="T"/>.</summary>
    public async Task<T> ReadAsync<T>(string deviceId, string operation, object? body, string? libraryEpoch, CancellationToken ct)
    {
        var identity = await identities.GetAsync(ct);
        if (deviceId == identity.NodeId)
        {
            Expect(identity.LibraryEpoch, libraryEpoch);
            // ReadLocalAsync returns object, so T must match the type the operation builds:
            // properties gives ListResponse<PropertyViewModel>. Any other T throws
            // InvalidCastException.
            return (T)await ReadLocalAsync(operation, body, ct);
        }
        // With no epoch given, the device's current epoch is fetched and used.
        var epoch = libraryEpoch ?? (await library.RemoteInfoAsync(deviceId, ct)).LibraryEpoch;
        var response = await library.ExecuteAsync(deviceId,
            new(epoch, "resourceProfile." + operation, Body: body is null ? null : JToken.FromObject(body)), ct);
        // A status outside 200–299 is raised with the device's status and body.
        if (response.StatusCode is < 200 or >= 300)
            throw new FederationAccessException("ResourceProfileSourceFailed", response.StatusCode, response.Body);
        return JsonConvert.DeserializeObject<T>(response.Body)!;
    }

    private async Task<object> ReadLocalAsync(string operation, object? body, CancellationToken ct)
    {
        switch (operation)
        {
            case "properties":
                return new ListResponse<PropertyViewModel>(Properties);
            case "filter-value":
                // A filter naming a property this library lacks resolves to a null value.
                return new SingletonResponse<PropertyViewModel?>(Property((ResourceSearchFilterInputModel)body!));
            case "search-resolve":
                var search = (ResourceSearchInputModel)body!;
                return new SingletonResponse<ResourceSearchViewModel>(new ResourceSearchViewModel
                {
                    Keyword = search.Keyword,
                    Filters = Filters(search.Group).Select(f => new ResourceSearchFilterViewModel(f, Property(f))).ToList(),
                    Page = search.Page,
                    PageSize = search.PageSize
                });
            case "preview":
                return await PreviewAsync((ResourceSearchInputModel)body!, ct);
            default:
                throw new ArgumentException($"Unknown resource profile source read {operation}.");
        }
    }

    /// <summary>This library's resources whose file name holds the keyword and passes the filter group, newest first, one page.</summary>
    private async Task<SearchResponse<ResourceProfilePreviewResource>> PreviewAsync(ResourceSearchInputModel search, CancellationToken ct)
    {
        // Rejecting unknown properties here means Admits can dereference Property(f) without a
        // null check, because both skip disabled groups the same way.
        if (Filters(search.Group).FirstOrDefault(f => Property(f) is null) is { } unknown)
            throw new ArgumentException($"This library has no property {unknown.PropertyPool}:{unknown.PropertyId} to search by.");
        // Zero or negative values fall back to defaults: page 0 with size -3 becomes page 1 with
        // size 20.
        var page = search.Page > 0 ? search.Page : 1;
        var size = search.PageSize > 0 ? search.PageSize : 20;
        // Every id and path is loaded and then filtered in memory. The display name is the last
        // path segment after trailing separators are trimmed, so "/media/show/" gives "show".
        var resources = (await db.Resources.AsNoTracking().OrderByDescending(r => r.Id).Select(r => new { r.Id, r.Path }).ToListAsync(ct))
            .Select(r => new ResourceProfilePreviewResource(r.Id, r.Path, Path.GetFileName(r.Path.TrimEnd('/', '\\'))))
            .Where(r => string.IsNullOrEmpty(search.Keyword) || r.DisplayName.Contains(search.Keyword, StringComparison.OrdinalIgnoreCase))
            .Where(r => Admits(search.Group, r.DisplayName))
            .ToList();
        // The total counts matches after filtering: with 45 matches, page 3 at size 20 returns
        // items 41 to 45.
        return new(resources.Skip((page - 1) * size).Take(size), resources.Count, page, size);
    }

    /// <summary>
    /// Flattens enabled filters depth-first; a disabled group drops its whole subtree.
    /// </summary>
    private static IEnumerable<ResourceSearchFilterInputModel> Filters(ResourceSearchFilterGroupInputModel? group) =>
        group is not { Disabled: false } ? [] :
            (group.Filters ?? []).Where(f => !f.Disabled).Concat((group.Groups ?? []).SelectMany(Filters));

    /// <summary>
    /// Whether the group admits a file name, by the rules a replica search applies: And needs every
    /// enabled filter and child group, Or any; a group with nothing enabled places no constraint.
    /// </summary>
    private static bool Admits(ResourceSearchFilterGroupInputModel? group, string fileName)
    {
        if (group is not { Disabled: false }) return true;
        // Filters without a DbValue are ignored; each remaining filter tests the file name with
        // the search handler of its property's type.
        var matches = (group.Filters ?? []).Where(f => !f.Disabled && f.DbValue != null)
            .Select(f => PropertySystem.Property.GetSearchHandler((PropertyType)Property(f)!.Type)
                .IsMatch(fileName, f.Operation.GetValueOrDefault(), f.DbValue))
            .Concat((group.Groups ?? []).Where(g => !g.Disabled).Select(g => Admits(g, fileName))).ToList();
        // With results [false, true], Or admits and And rejects; an empty list admits.
        return matches.Count == 0 || (group.Combinator == SearchCombinator.Or ? matches.Contains(true) : !matches.Contains(false));
    }

    private static PropertyViewModel? Property(ResourceSearchFilterInputModel filter) =>
        Properties.FirstOrDefault(p => p.Pool == filter.PropertyPool && p.Id == filter.PropertyId);

    private static void Expect(string epoch, string? libraryEpoch)
    {
        // A null epoch skips the check.
        if (libraryEpoch is not null && libraryEpoch != epoch)
            throw new FederationAccessException("LibraryEpochChanged", 409, "The library changed. Reload its sources.");
    }
}
