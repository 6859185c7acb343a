/*
 * Serves a metadata replica through two endpoints. GET head returns the manifest from
 * MetadataSourceFeed, and POST page passes a small request body, capped at 8192 bytes, to the
 * feed's PageAsync.
 */
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Service.Components.Federation.MetadataReplicas;
using Galtevel.Service.Components.RemoteAccess;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Galtevel.Service.Controllers;

/// <summary>Serves a bounded metadata-only replica of this management library.</summary>
[ApiController]
[Route("management/library/metadata")]
[RemoteAccessible(true)]
public sealed class ManagedMetadataController : ControllerBase
{
    private readonly MetadataSourceFeed _feed;
    public ManagedMetadataController(MetadataSourceFeed feed) => _feed = feed;

    [HttpGet("head")]
    [SwaggerOperation(OperationId = "GetManagedMetadataHead")]
    public Task<MetadataSourceManifest> Head(CancellationToken ct) => _feed.ManifestAsync(ct);

    [HttpPost("page")]
    [RequestSizeLimit(8192)]
    [SwaggerOperation(OperationId = "GetManagedMetadataPage")]
    public async Task<IActionResult> Page([FromBody] MetadataPageRequest request, CancellationToken ct)
    {
        // When the feed reports that a page would exceed its budget, the client gets 413 with a
        // stable code and the exception's message instead of an error.
        try { return Ok(await _feed.PageAsync(request, ct)); }
        catch (ReplicaBudgetExceededException exception) { return StatusCode(StatusCodes.Status413PayloadTooLarge, new { code = "MetadataPageTooLarge", message = exception.Message }); }
    }
}
