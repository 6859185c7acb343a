/*
 * Serves the resource-profile/sources HTTP endpoints by handing every action to the injected
 * SourceResourceProfileService. The list and info actions await the service and wrap its result in
 * a response envelope. The other four call ReadAsync with the device id, a fixed operation key, an
 * optional request body and the libraryEpoch query value, and return the service's typed response
 * as is. Every action is marked RemoteAccessible and passes the cancellation token through.
 */
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Modules.Property.Models.View;
using Galtevel.Service.Components.Federation;
using Galtevel.Service.Components.RemoteAccess;
using Galtevel.Service.Models.Input;
using Galtevel.Service.Models.View;
using Bootstrap.Models.ResponseModels;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Galtevel.Service.Controllers;

[ApiController]
[Route("resource-profile/sources")]
public sealed class ResourceProfileSourcesController(SourceResourceProfileService sources) : FederationControllerBase
{
    [HttpGet]
    [RemoteAccessible]
    [SwaggerOperation(OperationId = "GetResourceProfileSources")]
    public async Task<ListResponse<ResourceProfileSourceViewModel>> Sources(CancellationToken ct)
        => new(await sources.SourcesAsync(ct));

    /// <summary>
    /// libraryEpoch is optional, and a missing value reaches the service as null; the result is
    /// wrapped in a SingletonResponse.
    /// </summary>
    [HttpGet("{deviceId}/info")]
    [RemoteAccessible]
    [SwaggerOperation(OperationId = "GetConnectedResourceProfileSourceInfo")]
    public async Task<SingletonResponse<ResourceProfileSourceInfo>> Info(
        string deviceId, [FromQuery] string? libraryEpoch = null, CancellationToken ct = default)
        => new(await sources.InfoAsync(deviceId, libraryEpoch, ct));

    /// <summary>
    /// A GET carries no body, so null is sent as the input; the key "properties" picks the
    /// operation and the generic argument sets the response type ReadAsync must return.
    /// </summary>
    [HttpGet("{deviceId}/properties")]
    [RemoteAccessible]
    [SwaggerOperation(OperationId = "GetSourceResourceProfileProperties")]
    public Task<ListResponse<PropertyViewModel>> Properties(
        string deviceId, [FromQuery] string? libraryEpoch = null, CancellationToken ct = default)
        => sources.ReadAsync<ListResponse<PropertyViewModel>>(
            deviceId, "properties", null, libraryEpoch, ct);

    /// <summary>
    /// POST lets the filter travel in the request body; the property inside the singleton may
    /// itself be null.
    /// </summary>
    [HttpPost("{deviceId}/filter-value")]
    [RemoteAccessible]
    [SwaggerOperation(OperationId = "GetSourceResourceProfileFilterValue")]
    public Task<SingletonResponse<PropertyViewModel?>> FilterValue(
        string deviceId, [FromBody] ResourceSearchFilterInputModel input,
        [FromQuery] string? libraryEpoch = null, CancellationToken ct = default)
        => sources.ReadAsync<SingletonResponse<PropertyViewModel?>>(
            deviceId, "filter-value", input, libraryEpoch, ct);

    /// <summary>
    /// The route segment "search/resolve" maps to the key "search-resolve", so keys do not always
    /// match the route text.
    /// </summary>
    [HttpPost("{deviceId}/search/resolve")]
    [RemoteAccessible]
    [SwaggerOperation(OperationId = "ResolveSourceResourceProfileSearch")]
    public Task<SingletonResponse<ResourceSearchViewModel>> ResolveSearch(
        string deviceId, [FromBody] ResourceSearchInputModel input,
        [FromQuery] string? libraryEpoch = null, CancellationToken ct = default)
        => sources.ReadAsync<SingletonResponse<ResourceSearchViewModel>>(
            deviceId, "search-resolve", input, libraryEpoch, ct);

    /// <summary>
    /// Unlike its siblings, this returns a SearchResponse instead of a list or singleton envelope.
    /// </summary>
    [HttpPost("{deviceId}/preview")]
    [RemoteAccessible]
    [SwaggerOperation(OperationId = "PreviewSourceResourceProfileSearch")]
    public Task<SearchResponse<ResourceProfilePreviewResource>> Preview(
        string deviceId, [FromBody] ResourceSearchInputModel input,
        [FromQuery] string? libraryEpoch = null, CancellationToken ct = default)
        => sources.ReadAsync<SearchResponse<ResourceProfilePreviewResource>>(
            deviceId, "preview", input, libraryEpoch, ct);
}
