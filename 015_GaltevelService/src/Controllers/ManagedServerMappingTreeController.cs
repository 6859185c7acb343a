/*
 * Forwards a path-mapping-tree page request to a managed remote device and relays the reply. The
 * request is normalized and validated locally first. Next the device's current library epoch is
 * fetched, and a caller-supplied epoch that differs is rejected with 409 before any tree query is
 * sent. The query goes out under that epoch. A success reply is parsed only to check its epoch and
 * node count. The device's raw status and body are what the caller gets.
 */
using Galtevel.Modules.Federation.Security;
using Galtevel.Service.Components.Federation;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;

namespace Galtevel.Service.Controllers;

[ApiController]
[Route("federation/local/servers")]
[FederationEndpoint(FederationEndpointKind.Management)]
[FederationServerController.InvalidRequest]
public sealed class ManagedServerMappingTreeController(
    ManagedLibraryService library) : FederationControllerBase
{
    [HttpGet("{serverId}/path-mapping-tree")]
    [SwaggerOperation(OperationId = "GetManagedServerPathMappingTree")]
    [ProducesResponseType(typeof(ManagedLibraryMappingTreePage), 200)]
    public async Task<IActionResult> Read(
        string serverId, [FromQuery] string? parent, [FromQuery] string? cursor,
        CancellationToken ct, [FromQuery] int limit = 200,
        [FromQuery] string? libraryEpoch = null)
    {
        parent = ManagedLibraryMappingController.Empty(parent);
        cursor = ManagedLibraryMappingController.Empty(cursor);
        // Any rejection here happens before the server id is checked or the device is contacted,
        // so bad paging input costs no remote call.
        ManagedLibraryMappingTreeService.ValidateRequest(parent, cursor, limit);
        if (!NodeRequestSignature.IsIdentifier(serverId))
            throw new FederationAccessException("InvalidServer", 400, "Choose a managed device.");
        var source = await library.RemoteInfoAsync(serverId, ct);
        // Omitting libraryEpoch skips this check. Passing the epoch from an earlier page lets the
        // caller detect that the tree being paged has been replaced.
        if (libraryEpoch is not null && source.LibraryEpoch != libraryEpoch)
            throw new FederationAccessException(
                "LibraryEpochChanged", 409, "The device's library changed. Reopen its directory tree.");
        // The limit is formatted with the invariant culture so the device receives plain digits.
        // Parent and cursor are added only when present.
        var query = new Dictionary<string, string[]> { ["limit"] = [limit.ToString(System.Globalization.CultureInfo.InvariantCulture)] };
        if (parent is not null) query["parent"] = [parent];
        if (cursor is not null) query["cursor"] = [cursor];
        var response = await library.ExecuteAsync(serverId, new(
            source.LibraryEpoch, "resourcePathMappingTree", null, null, null, query), ct);
        // The device answering 404 for this operation is reported as a 409 asking for the device
        // to be updated.
        if (response.StatusCode == 404)
            throw new FederationAccessException(
                "ManagementUpdateRequired", 409, "Update the managed device to browse its resource directories.");
        if (response.StatusCode is >= 200 and < 300)
        {
            ManagedLibraryMappingTreePage? page = null;
            try
            {
                page = JsonConvert.DeserializeObject<ManagedLibraryMappingTreePage>(response.Body);
            }
            catch (JsonException)
            {
            }
            // A body that fails to parse leaves page null, which fails the epoch comparison. So it
            // is reported as 502, like an epoch mismatch, missing nodes or more nodes than the
            // limit.
            if (page?.LibraryEpoch != source.LibraryEpoch ||
                page.Nodes is null || page.Nodes.Length > limit)
                throw new FederationAccessException(
                    "InvalidMappingTreeResponse", 502, "The device returned an invalid directory page.");
        }
        // Other non-success statuses pass through with their body unchecked.
        return new ContentResult
        {
            StatusCode = response.StatusCode,
            ContentType = "application/json; charset=utf-8",
            Content = response.Body
        };
    }
}
