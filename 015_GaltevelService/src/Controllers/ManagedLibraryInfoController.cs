/*
 * Returns the managed library summary from ManagedLibraryService at management/library/info, with
 * a remote-accessible route.
 */
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Service.Components.Federation;
using Galtevel.Service.Components.RemoteAccess;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Galtevel.Service.Controllers;

/// <summary>
/// Library-level summary a remote management node reads while configuring a managed library.
/// </summary>
[ApiController]
[Route("management/library")]
public sealed class ManagedLibraryInfoController(ManagedLibraryService service) : ControllerBase
{
    [HttpGet("info")]
    [RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "GetManagedLibraryInfo")]
    public async Task<ManagedLibraryInfo> Info(CancellationToken ct)
    {
        var info = await service.InfoAsync(ct);
        // Only a paired manager gets SummaryEditorVersion set to the server's version, through a
        // record copy; other callers receive the summary unchanged.
        return ManagedSummaryEdits.IsPairedManager(HttpContext)
            ? info with { SummaryEditorVersion = ManagedSummaryEdits.ServerVersion }
            : info;
    }
}
