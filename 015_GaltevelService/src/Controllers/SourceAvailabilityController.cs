/*
 * Exposes four operations of the batch service over HTTP: listing the sources for an acquisition,
 * previewing a batch from posted input, reading a stored batch by string id, and applying a batch.
 * Each action passes its service call to Respond, which awaits the call and wraps the result.
 * Respond turns argument and invalid-operation errors into bad-request responses that carry the
 * exception message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Service.Components.RemoteAccess;
using Galtevel.Service.Components.SourceAvailability;
using Bootstrap.Models.ResponseModels;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Galtevel.Service.Controllers;

/// <summary>
/// Cross-source preview / batch / apply surface for acquisitions.
/// </summary>
[ApiController]
[Route("~/source-availability")]
public sealed class SourceAvailabilityController : ControllerBase
{
    private readonly SourceAvailabilityBatchService _service;

    public SourceAvailabilityController(SourceAvailabilityBatchService service)
    {
        _service = service;
    }

    /// <summary>Known sources for an acquisition.</summary>
    [HttpGet("acquisitions/{id:int}")]
    [RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "GetAcquisitionSourceAvailability")]
    public Task<SingletonResponse<System.Collections.Generic.List<SourceAvailabilityRow>>> Get(
        int id, CancellationToken ct)
        => Respond(() => _service.GetAsync(id, ct));

    /// <summary>Preview a batch without applying it.</summary>
    [HttpPost("acquisitions/preview")]
    [RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "PreviewAcquisitionSourceAvailability")]
    public Task<SingletonResponse<SourceAvailabilityBatchView>> Preview(
        [FromBody] SourceAvailabilityPreviewInput input, CancellationToken ct)
        => Respond(() => _service.PreviewAsync(input, ct));

    /// <summary>Read a stored batch by its id.</summary>
    [HttpGet("batches/{id}")]
    [RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "GetSourceAvailabilityBatch")]
    public Task<SingletonResponse<SourceAvailabilityBatchView>> Batch(string id, CancellationToken ct)
        => Respond(() => _service.GetBatchAsync(id, ct));

    /// <summary>Apply a batch.</summary>
    [HttpPost("acquisitions/apply")]
    [RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "ApplyAcquisitionSourceAvailability")]
    public Task<SingletonResponse<SourceAvailabilityApplyResult>> Apply(
        [FromBody] SourceAvailabilityApplyInput input, CancellationToken ct)
        => Respond(() => _service.ApplyAsync(input, ct));

    /// <summary>
    /// This takes a factory rather than a task, so a service call that throws synchronously is also
    /// raised inside the try block and handled by the filter.
    /// </summary>
    private static async Task<SingletonResponse<T>> Respond<T>(Func<Task<T>> action)
    {
        try
        {
            // The await here is needed so that faults from the returned task surface at this point
            // and reach the catch. Derived types such as ArgumentNullException also match the
            // filter. Other exceptions, including OperationCanceledException from a cancelled
            // token, propagate to the framework.
            return new SingletonResponse<T>(await action());
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            // Surface the error message verbatim as a bad request.
            return Bootstrap.Components.Miscellaneous.ResponseBuilders.SingletonResponseBuilder<T>
                .BuildBadRequest(e.Message);
        }
    }
}
