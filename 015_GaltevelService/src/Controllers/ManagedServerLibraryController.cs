/*
 * Passes a manager's library request for a managed device to ManagedLibraryService and sends back
 * its answer unchanged: the service's status code and body become the HTTP response, which is
 * always labelled as UTF-8 JSON.
 */
using Galtevel.Modules.Federation.Security;
using Galtevel.Service.Components.Federation;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Galtevel.Service.Controllers;

/// <summary>The manager's library reads of a managed device: from its metadata replica where it holds them, else from the device.</summary>
[ApiController]
[Route("federation/local/servers")]
[FederationEndpoint(FederationEndpointKind.Management)]
[FederationServerController.InvalidRequest]
public sealed class ManagedServerLibraryController(ManagedLibraryService library) : FederationControllerBase
{
    [HttpPost("{serverId}/library")]
    [SwaggerOperation(OperationId = "ExecuteManagedServerLibraryOperation")]
    public async Task<IActionResult> Execute(string serverId, [FromBody] ManagedLibraryRequest request, CancellationToken ct)
    {
        var response = await library.ExecuteAsync(serverId, request, ct);
        // The body goes out as raw text and is not parsed or serialized again, so the service's
        // JSON reaches the caller exactly as it was produced.
        return new ContentResult
        {
            StatusCode = response.StatusCode,
            ContentType = "application/json; charset=utf-8",
            Content = response.Body
        };
    }
}
