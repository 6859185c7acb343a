/*
 * Takes file uploads for an existing resource as a JSON body carrying a file name and base64 data.
 * Each action checks that the resource exists, decodes through the shared Decode helper, wraps the
 * bytes in an in-memory FormFile, and hands it to another controller. That controller is built per
 * request from the request's services and shares this controller's context. Attachments go to
 * FileController.UploadFile and torrents to AcquisitionLeadController.AddTorrent. Invalid input
 * from Decode becomes a 400 carrying the exception's error code.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Galtevel.Abstractions.Services;
using Galtevel.RenviRix.Models.Constants.AdditionalItems;
using Galtevel.Modules.Federation.Security;
using Galtevel.Service.Components.RemoteAccess;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Swashbuckle.AspNetCore.Annotations;

namespace Galtevel.Service.Controllers;

/// <summary>An exact JSON body shared by resource uploads.</summary>
public sealed record ManagedFileUploadInputModel(string FileName, string Base64);

/// <summary>Adopts managed files and torrents into one resource.</summary>
[ApiController]
[Route("management/library/resources/{id:int}")]
public sealed class ManagedLibraryUploadController : ControllerBase
{
    private readonly IResourceService _resources;
    public ManagedLibraryUploadController(IResourceService resources) => _resources = resources;

    /// <summary>
    /// The body limit equals the base64 length of 16 MiB (22,369,624 characters) plus 65,536 bytes
    /// for the rest of the JSON.
    /// </summary>
    [HttpPost("attachment")]
    [RemoteAccessible(true), RequestSizeLimit(22_435_160), SwaggerOperation(OperationId = "UploadManagedResourceAttachment")]
    public async Task<IActionResult> Attachment(int id, [FromBody] ManagedFileUploadInputModel model)
    {
        // A missing resource returns 404 before any decoding work is done.
        if (await _resources.Get(id, ResourceAdditionalItem.None) is not {}) return NotFound(new { code = "ResourceNotFound" });
        byte[] bytes;
        try { bytes = Decode(model, 16 * 1024 * 1024); }
        catch (FederationAccessException exception) { return BadRequest(new { code = exception.ErrorCode, message = exception.Message }); }
        // The stream is read-only over the decoded array and is disposed only after the delegated
        // upload has finished.
        await using var stream = new MemoryStream(bytes, false);
        // Path.GetFileName keeps only the last segment of the client's name, so "a/b/c.txt"
        // becomes "c.txt".
        var file = new FormFile(stream, 0, bytes.Length, "file", Path.GetFileName(model.FileName));
        // A controller created this way has no context of its own, so copying ControllerContext
        // gives it this request's HttpContext, route data and user.
        var files = ActivatorUtilities.CreateInstance<FileController>(HttpContext.RequestServices);
        files.ControllerContext = ControllerContext;
        return Ok(await files.UploadFile(file));
    }

    /// <summary>
    /// Follows the same path as Attachment but with a 4 MiB cap, passing the resource id and
    /// cancellation token to AddTorrent.
    /// </summary>
    [HttpPost("torrent")]
    [RemoteAccessible(true), RequestSizeLimit(22_435_160), SwaggerOperation(OperationId = "UploadManagedResourceTorrent")]
    public async Task<IActionResult> Torrent(int id, [FromBody] ManagedFileUploadInputModel model,
        System.Threading.CancellationToken ct)
    {
        if (await _resources.Get(id, ResourceAdditionalItem.None) is not {}) return NotFound(new { code = "ResourceNotFound" });
        byte[] bytes;
        try { bytes = Decode(model, 4 * 1024 * 1024); }
        catch (FederationAccessException exception) { return BadRequest(new { code = exception.ErrorCode, message = exception.Message }); }
        await using var stream = new MemoryStream(bytes, false);
        var file = new FormFile(stream, 0, bytes.Length, "file", Path.GetFileName(model.FileName));
        var acquisition = ActivatorUtilities.CreateInstance<AcquisitionLeadController>(HttpContext.RequestServices);
        acquisition.ControllerContext = ControllerContext;
        return Ok(await acquisition.AddTorrent(id, file, ct));
    }

    /// <summary>
    /// Marked NonAction so this public helper is not exposed as an endpoint.
    /// </summary>
    [NonAction]
    public static byte[] Decode(ManagedFileUploadInputModel model, int maximumBytes)
    {
        // The string is rejected before decoding if it is longer than the padded base64 length of
        // maximumBytes. For 4 MiB that is (4,194,304 + 2) / 3 * 4 = 5,592,408 characters.
        if (string.IsNullOrWhiteSpace(model.FileName) || model.FileName.Length > 255 ||
            string.IsNullOrEmpty(model.Base64) || model.Base64.Length > (maximumBytes + 2) / 3 * 4)
            throw new FederationAccessException("InvalidResourceUpload",
                StatusCodes.Status400BadRequest, "Choose a file within the upload size limit.");
        byte[] bytes;
        // Malformed base64 raises FormatException, which is rethrown as the same 400-coded upload
        // error.
        try { bytes = Convert.FromBase64String(model.Base64); }
        catch (FormatException)
        {
            throw new FederationAccessException("InvalidResourceUpload",
                StatusCodes.Status400BadRequest, "The uploaded file is invalid.");
        }
        // A string at the length limit can still decode to up to two bytes over maximumBytes.
        // Whitespace-only input can also decode to nothing, so both cases are checked again after
        // decoding.
        if (bytes.Length == 0 || bytes.Length > maximumBytes)
            throw new FederationAccessException("InvalidResourceUpload",
                StatusCodes.Status400BadRequest, "Choose a file within the upload size limit.");
        return bytes;
    }
}
