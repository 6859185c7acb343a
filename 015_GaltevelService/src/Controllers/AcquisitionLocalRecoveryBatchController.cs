/*
 * Exposes HTTP endpoints that preview, size, create, list, fetch, pause, resume and cancel local
 * recovery batches by forwarding each request to the batch service. Every action runs through
 * Result, which wraps the service's value in a SingletonResponse and turns three exception
 * families into bad-request responses. Service calls that take a directory check receive
 * GuardDirectory as a callback. Preview and apply also receive the Restricted flag, which comes
 * from the same remote-access context the guard inspects.
 */
using Galtevel.Modules.RemoteAccess.Abstractions.Components;
using Galtevel.Service.Components.Acquisition.Planning;
using Galtevel.Service.Components.RemoteAccess;
using Bootstrap.Models.ResponseModels;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Galtevel.Service.Controllers;

[ApiController]
[Route("~/acquisition/tasks/local-recovery-batches")]
public sealed class AcquisitionLocalRecoveryBatchController(
    AcquisitionLocalRecoveryBatchService service,
    IMediaPathGuard pathGuard) : ControllerBase
{
    /// <summary>
    /// True when the request has no remote-access context, or its context is neither unrestricted
    /// nor paired. A paired context gives false, and a missing context gives true.
    /// </summary>
    private bool Restricted
    {
        get
        {
            var context = HttpContext.GetRemoteAccessContext();
            return context is null || (!context.IsUnrestricted && !context.IsPaired);
        }
    }

    [HttpPost("preview")]
    [RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "PreviewAcquisitionLocalRecoveryBatch")]
    public Task<SingletonResponse<AcquisitionLocalRecoveryBatchPreview>> Preview(
        [FromBody] AcquisitionLocalRecoveryBatchPreviewInput input) => Result(() => service.PreviewAsync(
            input,
            HttpContext.RequestAborted,
            GuardDirectory,
            Restricted));

    [HttpPost("capacity")]
    [RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "PreviewAcquisitionLocalRecoveryBatchCapacity")]
    public Task<SingletonResponse<AcquisitionLocalRecoveryBatchCapacityPreview>> Capacity(
        [FromBody] AcquisitionLocalRecoveryBatchCapacityInput input) => Result(() => service.PreviewCapacityAsync(
            input,
            HttpContext.RequestAborted,
            GuardDirectory));

    [HttpPost("apply")]
    [RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "CreateAcquisitionLocalRecoveryBatch")]
    public Task<SingletonResponse<AcquisitionLocalRecoveryBatch>> Apply(
        [FromBody] AcquisitionLocalRecoveryBatchApplyInput input) => Result(() => service.ApplyAsync(
            input,
            HttpContext.RequestAborted,
            GuardDirectory,
            Restricted));

    [HttpGet]
    [RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "GetAcquisitionLocalRecoveryBatches")]
    public Task<SingletonResponse<IReadOnlyList<AcquisitionLocalRecoveryBatch>>> List() =>
        Result(() => service.ListAsync(HttpContext.RequestAborted));

    [HttpGet("{batchId}")]
    [RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "GetAcquisitionLocalRecoveryBatch")]
    public Task<SingletonResponse<AcquisitionLocalRecoveryBatch>> Get(string batchId) =>
        Result(() => service.GetAsync(batchId, HttpContext.RequestAborted));

    /// <summary>
    /// Pause and cancel pass null as the directory callback, while resume passes GuardDirectory.
    /// </summary>
    [HttpPost("{batchId}/pause")]
    [RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "PauseAcquisitionLocalRecoveryBatch")]
    public Task<SingletonResponse<AcquisitionLocalRecoveryBatch>> Pause(string batchId) => Result(() =>
        service.CommandAsync(batchId, "pause", HttpContext.RequestAborted, null));

    [HttpPost("{batchId}/resume")]
    [RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "ResumeAcquisitionLocalRecoveryBatch")]
    public Task<SingletonResponse<AcquisitionLocalRecoveryBatch>> Resume(string batchId) => Result(() =>
        service.CommandAsync(batchId, "resume", HttpContext.RequestAborted, GuardDirectory));

    [HttpPost("{batchId}/cancel")]
    [RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "CancelAcquisitionLocalRecoveryBatch")]
    public Task<SingletonResponse<AcquisitionLocalRecoveryBatch>> Cancel(string batchId) => Result(() =>
        service.CommandAsync(batchId, "cancel", HttpContext.RequestAborted, null));

    /// <summary>
    /// Catch order matters here. ArgumentNullException derives from ArgumentException, so it lands
    /// in the first clause and its message is returned verbatim. ObjectDisposedException derives
    /// from InvalidOperationException and maps to the outcome-unknown code.
    /// OperationCanceledException matches none of the clauses and propagates.
    /// </summary>
    private static async Task<SingletonResponse<T>> Result<T>(Func<Task<T>> action)
    {
        try
        {
            return new SingletonResponse<T>(await action());
        }
        catch (ArgumentException exception)
        {
            return Bootstrap.Components.Miscellaneous.ResponseBuilders.SingletonResponseBuilder<T>
                .BuildBadRequest(exception.Message);
        }
        catch (UnauthorizedAccessException)
        {
            return Bootstrap.Components.Miscellaneous.ResponseBuilders.SingletonResponseBuilder<T>
                .BuildBadRequest("LOCAL_BATCH_PATH_FORBIDDEN");
        }
        catch (InvalidOperationException)
        {
            return Bootstrap.Components.Miscellaneous.ResponseBuilders.SingletonResponseBuilder<T>
                .BuildBadRequest("LOCAL_BATCH_OUTCOME_UNKNOWN");
        }
    }

    /// <summary>
    /// Blank or null paths pass without a check. Unrestricted or paired callers also pass. Every
    /// other caller, including one with no context, needs pathGuard to report the path as servable,
    /// or an UnauthorizedAccessException is thrown and Result maps it to the forbidden code.
    /// </summary>
    private async Task GuardDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        var context = HttpContext.GetRemoteAccessContext();
        // This is the negation of Restricted, evaluated inline at call time.
        if (context is not null && (context.IsUnrestricted || context.IsPaired))
        {
            return;
        }

        // The request-abort token lets a cancelled request stop the servability check.
        if (!await pathGuard.IsServableAsync(path, HttpContext.RequestAborted))
        {
            throw new UnauthorizedAccessException("LOCAL_BATCH_PATH_FORBIDDEN");
        }
    }
}
