/*
 * Serves one page of the local path-mapping tree over HTTP. Blank query values become null, then
 * go with the limit to the tree service. A FederationQueryException becomes a JSON error with its
 * code, message and retryable flag, sent under the exception's status code.
 */
using Galtevel.Modules.Federation.Contracts;
using Galtevel.Service.Components.Federation;
using Galtevel.Service.Components.RemoteAccess;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Galtevel.Service.Controllers;

[ApiController]
[Route("management/library/path-mapping-tree")]
public sealed class ManagedLibraryMappingController(
    ManagedLibraryMappingTreeService tree) : ControllerBase
{
    [HttpGet]
    [RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "GetOwnedResourcePathMappingTree")]
    [ProducesResponseType(typeof(ManagedLibraryMappingTreePage), 200)]
    public async Task<IActionResult> Read(
        [FromQuery] string? parent, [FromQuery] string? cursor,
        CancellationToken ct, [FromQuery] int limit = 200)
    {
        try { return Ok(await tree.ReadAsync(Empty(parent), Empty(cursor), limit, ct)); }
        catch (FederationQueryException ex) { return StatusCode(ex.StatusCode, new { ex.Code, ex.Message, ex.Retryable }); }
    }

    /// <summary>
    /// Treats null and "" alike, so "?parent=" and an omitted parent reach the service the same
    /// way. The server-tree controller reuses it for the same purpose.
    /// </summary>
    internal static string? Empty(string? value)
    {
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
