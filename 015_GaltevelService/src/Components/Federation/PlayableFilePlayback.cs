/*
 * Serves a file named by its path. A missing file returns 404. The content type comes from the
 * file's extension, with application/octet-stream as the fallback. Range processing lets a client
 * fetch parts of the file.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;

namespace Galtevel.Service.Components.Federation;

/// <summary>Streams a playable file by its key (the file's path), with range requests.</summary>
public static class PlayableFilePlayback
{
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    public static Task<IActionResult> FromCacheKey(HttpContext context, string key)
    {
        var path = Path.GetFullPath(key);
        if (!File.Exists(path)) return Task.FromResult<IActionResult>(new NotFoundResult());
        if (!ContentTypes.TryGetContentType(path, out var contentType)) contentType = "application/octet-stream";
        return Task.FromResult<IActionResult>(new PhysicalFileResult(path, contentType) { EnableRangeProcessing = true });
    }
}
