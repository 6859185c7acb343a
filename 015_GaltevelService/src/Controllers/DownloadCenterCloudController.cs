/*
 * Exposes HTTP endpoints under download-center/cloud for cloud downloads. Two endpoints check or
 * submit download-only intents through DownloadIntentService, and two read or retry a task's owned
 * copy through CloudDownloadOwnedCopyService, which is injected per action. Every action passes
 * its service call to Change, which wraps the result in a SingletonResponse or turns selected
 * exceptions into bad-request responses.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Modules.Downloader.Cloud;
using Galtevel.Service.Components.CloudDownloads;
using Galtevel.Service.Components.DownloadIntents;
using Bootstrap.Models.ResponseModels;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using ResponseBuilders = Bootstrap.Components.Miscellaneous.ResponseBuilders;

namespace Galtevel.Service.Controllers;

[ApiController]
[Route("~/download-center/cloud")]
public sealed class DownloadCenterCloudController : ControllerBase
{
    private readonly DownloadIntentService _intents;

    public DownloadCenterCloudController(DownloadIntentService intents)
    {
        _intents = intents;
    }

    /// <summary>
    /// Preflight and Create hand the same body and optional outputDirectory (null when the query
    /// omits it) to parallel service methods, one checking and one submitting.
    /// </summary>
    [HttpPost("preflight")]
    [Galtevel.Service.Components.RemoteAccess.RemoteAccessible(true, PathParameters = ["outputDirectory"])]
    [SwaggerOperation(OperationId = "PreflightDownloadCenterCloud")]
    public Task<SingletonResponse<DownloadIntentPreflight>> Preflight([FromBody] DownloadIntentRequest input,
        [FromQuery] string? outputDirectory,
        CancellationToken ct) =>
        Change(() => _intents.PreflightDownloadsOnlyAsync(input, outputDirectory, ct));

    [HttpPost("tasks")]
    [Galtevel.Service.Components.RemoteAccess.RemoteAccessible(true, PathParameters = ["outputDirectory"])]
    [SwaggerOperation(OperationId = "CreateDownloadCenterCloudTasks")]
    public Task<SingletonResponse<DownloadIntentSubmission>> Create([FromBody] DownloadIntentRequest input,
        [FromQuery] string? outputDirectory,
        CancellationToken ct) =>
        Change(() => _intents.SubmitDownloadsOnlyAsync(input, outputDirectory, ct));

    /// <summary>
    /// The int route constraint means a non-numeric taskId segment never reaches this action.
    /// </summary>
    [HttpGet("{taskId:int}/owned-copy")]
    [Galtevel.Service.Components.RemoteAccess.RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "GetCloudDownloadOwnedCopy")]
    public Task<SingletonResponse<CloudDownloadOwnedCopyView>> OwnedCopy(int taskId,
        [FromServices] CloudDownloadOwnedCopyService copies,
        CancellationToken ct) =>
        Change(() => copies.GetAsync(taskId, ct));

    [HttpPost("{taskId:int}/owned-copy/retry")]
    [Galtevel.Service.Components.RemoteAccess.RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "RetryCloudDownloadOwnedCopy")]
    public Task<SingletonResponse<CloudDownloadOwnedCopyView>> RetryOwnedCopy(int taskId,
        [FromServices] CloudDownloadOwnedCopyService copies,
        CancellationToken ct) =>
        Change(() => copies.RetryAsync(taskId, ct));

    /// <summary>
    /// Awaits the service call so that exceptions thrown asynchronously are caught here. Argument
    /// exceptions (including subclasses such as ArgumentNullException), invalid-operation and
    /// unauthorized-access exceptions all become a bad request carrying the exception message. Any
    /// other exception, including OperationCanceledException from a cancelled ct, propagates to the
    /// caller.
    /// </summary>
    private static async Task<SingletonResponse<T>> Change<T>(Func<Task<T>> action)
    {
        try
        {
            var result = await action();
            return new SingletonResponse<T>(result);
        }
        catch (ArgumentException ex)
        {
            return ResponseBuilders.SingletonResponseBuilder<T>.BuildBadRequest(ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            return ResponseBuilders.SingletonResponseBuilder<T>.BuildBadRequest(ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            return ResponseBuilders.SingletonResponseBuilder<T>.BuildBadRequest(ex.Message);
        }
    }

}
