/*
 * Applies edits to acquisition draft titles and collection memo names and ranges. Each request
 * carries the values the client last saw: a revision, a name, a range or a global start, which are
 * handed to the services. An action filter override runs around every action. It first requires an
 * edit proof (403), then a valid library epoch and the exact server editor version in the query
 * (409). After the action, it turns CollectionMemoChangedException into the shared 409
 * ManagedSummaryChanged response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.RenviRix.Business.Components.CollectionMemo;
using Galtevel.RenviRix.Business.Components.CollectionMemo.Models.Input;
using Galtevel.Modules.Federation.Security;
using Galtevel.Service.Components.Acquisition.Planning;
using Galtevel.Service.Components.Federation;
using Galtevel.Service.Components.RemoteAccess;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Swashbuckle.AspNetCore.Annotations;

namespace Galtevel.Service.Controllers;

public sealed class ManagedDraftTitleInput
{
    /// <summary>
    /// Nullable so that Required can tell a missing revision apart from 0, and the Range allows 0
    /// and above.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required, System.ComponentModel.DataAnnotations.Range(0, int.MaxValue)]
    public int? ExpectedRevision { get; set; }
    [System.ComponentModel.DataAnnotations.Required, System.ComponentModel.DataAnnotations.MaxLength(512)]
    public string Title { get; set; } = null!;
}

/// <summary>
/// ExpectedName is passed to UpdateTarget along with the new target values.
/// </summary>
public sealed class ManagedMemoNameInput : CollectionMemoTargetInputModel
{
    [System.ComponentModel.DataAnnotations.Required]
    public string ExpectedName { get; set; } = null!;
}

public class ManagedMemoRangeInput : CollectionMemoRangeInputModel
{
    [System.ComponentModel.DataAnnotations.Required]
    public string ExpectedName { get; set; } = null!;
    /// <summary>
    /// Optional; a null value is forwarded unchanged to CreateRange and UpdateRange.
    /// </summary>
    public string? ExpectedGlobalStartAt { get; set; }
}

public sealed class ManagedMemoRangeEditInput : ManagedMemoRangeInput
{
    /// <summary>
    /// An omitted RangeId binds as 0 and fails this Range check.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Range(1, int.MaxValue)]
    public int RangeId { get; set; }
    /// <summary>
    /// Holds the range as the client last saw it, passed alongside the new values to UpdateRange.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required]
    public CollectionMemoRangeInputModel ExpectedRange { get; set; } = null!;
}

/// <summary>Exact-revision edits of managed summary items.</summary>
[ApiController]
[Route("management/library/summary-edits")]
[RequestSizeLimit(1_048_576)]
[RemoteAccessible]
public sealed class ManagedSummaryEditorController : Controller
{
    private readonly AcquisitionPlanService _plans;
    private readonly CollectionMemoService _memos;

    public ManagedSummaryEditorController(AcquisitionPlanService plans, CollectionMemoService memos)
    {
        _plans = plans;
        _memos = memos;
    }

    public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // Setting context.Result without calling next short-circuits the request, so the action
        // never runs.
        if (!ManagedSummaryEdits.HasEditProof(HttpContext)) { context.Result = StatusCode(StatusCodes.Status403Forbidden, new { code = "ManagementPairingRequired" }); return; }
        // A missing query key reads as an empty string, and the editor version must match
        // ServerVersion exactly.
        if (!NodeRequestSignature.IsIdentifier(Request.Query["managedLibraryEpoch"].ToString()) ||
            Request.Query["managedEditorVersion"].ToString() != ManagedSummaryEdits.ServerVersion)
        { context.Result = Conflict(new { code = "ManagedSummaryVersionMismatch" }); return; }
        var result = await next();
        // Only this exception type is handled; any other exception still propagates.
        if (result.Exception is CollectionMemoChangedException) { result.ExceptionHandled = true; result.Result = Changed(); }
    }

    /// <summary>
    /// Shared by the filter and RenameDraft, so a stale edit gives the same 409 body on every
    /// route.
    /// </summary>
    private ConflictObjectResult Changed() => Conflict(new { code = "ManagedSummaryChanged",
        message = "This item changed on its source device. Refresh before editing again." });

    /// <summary>
    /// A false result from RenameDraftAsync is reported as the changed conflict. ExpectedRevision
    /// is read with Value because Required makes a null fail validation.
    /// </summary>
    [HttpPut("acquisition/{id:int}/title")]
    [SwaggerOperation(OperationId = "RenameManagedAcquisitionDraft")]
    public async Task<IActionResult> RenameDraft(int id, [FromBody] ManagedDraftTitleInput input, CancellationToken ct)
        => await _plans.RenameDraftAsync(id, input.Title, input.ExpectedRevision!.Value, ct) ? Ok(new { code = 0 }) : Changed();

    [HttpPut("memos/{id:int}/name")]
    [SwaggerOperation(OperationId = "RenameManagedMemoTarget")]
    public async Task<IActionResult> RenameMemo(int id, [FromBody] ManagedMemoNameInput input)
        => Ok(await _memos.UpdateTarget(id, input, input.ExpectedName));

    [HttpPost("memos/{id:int}/ranges")]
    [SwaggerOperation(OperationId = "AddManagedMemoRange")]
    public async Task<IActionResult> AddRange(int id, [FromBody] ManagedMemoRangeInput input)
        => Ok(await _memos.CreateRange(id, input, input.ExpectedName, input.ExpectedGlobalStartAt));

    [HttpPut("memos/{id:int}/ranges")]
    [SwaggerOperation(OperationId = "EditManagedMemoRange")]
    public async Task<IActionResult> EditRange(int id, [FromBody] ManagedMemoRangeEditInput input)
        => Ok(await _memos.UpdateRange(id, input.RangeId, input, input.ExpectedName, input.ExpectedRange, input.ExpectedGlobalStartAt));
}
