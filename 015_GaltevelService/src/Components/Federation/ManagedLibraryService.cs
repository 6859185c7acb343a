using Galtevel.Modules.Federation.Identity;
using Galtevel.Modules.Federation.Security;
using Galtevel.Modules.RemoteAccess.Abstractions.Models;
using Galtevel.Modules.RemoteAccess.Abstractions.Services;
using Galtevel.RenviRix.Business;
using Galtevel.Service.Components.Federation.MetadataReplicas;
using Galtevel.Service.Components.RemoteAccess;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Galtevel.Service.Components.Federation;

/// <summary>
/// What a managing device reads about this library. SummaryEditorVersion is set only for a paired
/// manager.
/// </summary>
public sealed record ManagedLibraryInfo(
    string ServerId,
    string Name,
    string LibraryEpoch,
    long ResourceCount,
    string? SummaryEditorVersion = null);

/// <summary>This library as a managing device sees it, and the managed devices' libraries as this manager reads them.</summary>
public sealed class ManagedLibraryService(GaltevelDbContext db, INodeIdentityProvider identities, IManagedServerService servers,
    ManagedMetadataReader replica)
{
    /// <summary>The device routes the manager's library operations go to.</summary>
    private static readonly Dictionary<string, (HttpMethod Method, string Path)> Operations = new(StringComparer.Ordinal)
    {
        ["resourcePathMappingTree"] = (HttpMethod.Get, "/management/library/path-mapping-tree"),
        ["resourceProfile.properties"] = (HttpMethod.Get, "/resource-profile/sources/{server}/properties"),
        ["resourceProfile.filter-value"] = (HttpMethod.Post, "/resource-profile/sources/{server}/filter-value"),
        ["resourceProfile.search-resolve"] = (HttpMethod.Post, "/resource-profile/sources/{server}/search/resolve"),
        ["resourceProfile.preview"] = (HttpMethod.Post, "/resource-profile/sources/{server}/preview"),
    };

    public async Task<ManagedLibraryInfo> InfoAsync(CancellationToken ct)
    {
        var identity = await identities.GetAsync(ct);
        return new ManagedLibraryInfo(identity.NodeId, identity.Name, identity.LibraryEpoch,
            await db.Resources.LongCountAsync(ct));
    }

    /// <summary>The managed device's library info, read from the device itself.</summary>
    public async Task<ManagedLibraryInfo> RemoteInfoAsync(string serverId, CancellationToken ct)
    {
        var response = await SendAsync(serverId, new(HttpMethod.Get, "/management/library/info", null), ct);
        if (response.StatusCode is < 200 or >= 300)
            throw new FederationAccessException(response.StatusCode is 401 or 403 ? "ManagedSourceDenied" : "ManagedSourceUnavailable",
                response.StatusCode is 401 or 403 ? 403 : 502, "The managed device did not answer its library info.");
        return JsonConvert.DeserializeObject<ManagedLibraryInfo>(response.Body)!;
    }

    /// <summary>
    /// One library operation of the managed device, bound to the library epoch the caller saw: the
    /// metadata reads its replica holds are answered from the replica, the others are sent to the device.
    /// </summary>
    public async Task<ManagedServerResponse> ExecuteAsync(string serverId, ManagedLibraryRequest request, CancellationToken ct)
    {
        if (await replica.TryReadAsync(serverId, request, ct) is { } read) return read;
        if (!Operations.TryGetValue(request.Operation, out var route))
            throw new FederationAccessException("UnknownOperation", 400, "This library operation is not supported.");
        var query = new List<KeyValuePair<string, string?>> { new("managedLibraryEpoch", request.LibraryEpoch) };
        query.AddRange((request.Query ?? []).SelectMany(q => q.Value.Select(v => new KeyValuePair<string, string?>(q.Key, v))));
        var path = route.Path.Replace("{server}", serverId);
        return await SendAsync(serverId, new(route.Method, QueryHelpers.AddQueryString(path, query), request.Body?.ToString(Formatting.None)), ct);
    }

    private async Task<ManagedServerResponse> SendAsync(string serverId, ManagedLibraryOperation operation, CancellationToken ct)
    {
        try { return await servers.SendAsync(serverId, operation.Method, operation.Path, operation.Json, ct); }
        catch (KeyNotFoundException) { throw new FederationAccessException("InvalidServer", 404, "Choose a managed device."); }
        catch (HttpRequestException) { throw new FederationAccessException("ManagedSourceOffline", 503, "The managed device cannot be reached."); }
    }
}

/// <summary>Who may edit this library's summaries from a managing device, and with which editor.</summary>
public static class ManagedSummaryEdits
{
    /// <summary>The summary-edit contract this server speaks; a manager must send exactly this.</summary>
    public const string ServerVersion = "1";

    /// <summary>True when the remote-access authentication verified the caller as a paired managing device.</summary>
    public static bool IsPairedManager(HttpContext context) => context.GetRemoteAccessContext()?.Device?.Manager == true;

    /// <summary>A summary edit passes only as a paired managing device's signed request.</summary>
    public static bool HasEditProof(HttpContext context) => IsPairedManager(context);
}
