/*
 * Serves one managed resource's browser files. Files returns a page of the resource's listing
 * under its effective playable-file options. Media lists the item scope again and streams a key
 * only if that listing contains it with the requested origin. NativeFallback asks whether an
 * unconfigured file may be opened explicitly. Each action answers 404 for a missing resource, 400
 * for ArgumentException and 409 for I/O, permission or regex-timeout failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.Abstractions.Services;
using Galtevel.RenviRix.Models.Constants.AdditionalItems;
using Galtevel.Service.Components.Federation;
using Galtevel.Service.Components.RemoteAccess;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Galtevel.Service.Controllers;

/// <summary>Lists and plays one managed resource's browser files.</summary>
[ApiController]
[Route("management/library/resources/{id:int}")]
public sealed class ManagedLibraryBrowserFilesController(
    IResourceService resources,
    IResourceProfileService profiles) : ControllerBase
{
    [HttpGet("browser-files")]
    [RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "GetManagedResourceBrowserFiles")]
    public async Task<IActionResult> Files(
        int id,
        int offset = 0,
        int pageSize = 100,
        string scope = "configured",
        string? initialPath = null,
        CancellationToken ct = default)
    {
        try
        {
            // No additional items are loaded, because the listing needs only the resource itself.
            var resource = await resources.Get(id, ResourceAdditionalItem.None);
            if (resource is null) return Missing();
            // The effective options carry a user-override flag, which is also passed to the
            // listing separately.
            var effective = await profiles.GetEffectivePlayableFileOptions(resource);
            // Offset, page size, scope and initial path go straight to the listing, which throws
            // ArgumentException for values it rejects.
            var listing = ManagedLibraryBrowserFiles.List(
                resource, offset, pageSize, scope, initialPath,
                downloadFiles: false, options: effective, userOverrideActive: effective.UserOverrideActive);
            return Ok(listing);
        }
        catch (ArgumentException)
        {
            // A fixed message is returned rather than the exception text.
            return BadRequest(new { error = "InvalidBrowserFileQuery", message = "Choose a valid browse query." });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or RegexMatchTimeoutException)
        {
            return Unavailable();
        }
    }

    [HttpGet("media")]
    [RemoteAccessible(true, PathParameters = ["key"])]
    [SwaggerOperation(OperationId = "PlayManagedResourceBrowserFile")]
    public async Task<IActionResult> Media(int id, string key, DataOrigin origin = DataOrigin.Filename)
    {
        // The key's format is checked before any lookup, so a malformed key gets 400 without
        // touching storage.
        if (!ManagedLibraryBrowserFiles.BrowserFile(key)) return BadRequest(new { error = "InvalidBrowserFile" });
        try
        {
            var resource = await resources.Get(id, ResourceAdditionalItem.None);
            if (resource is null) return Missing();
            var effective = await profiles.GetEffectivePlayableFileOptions(resource);
            // Listing starts at offset 0 with TotalMatchCap as the page size in the item scope; a
            // file past that cap is not found and yields 404.
            var listing = ManagedLibraryBrowserFiles.List(
                resource, 0, ManagedLibraryBrowserFiles.TotalMatchCap, ManagedLibraryBrowserFiles.ScopeItem,
                null, downloadFiles: false, options: effective, userOverrideActive: effective.UserOverrideActive);
            // Both origin and key must match a listed item; a key found under another origin is
            // refused.
            if (!IsDiscoveredBrowserFile(listing.Items, origin, key))
                return NotFound(new { error = "ManagedBrowserFileNotFound" });
        }
        catch (ArgumentException)
        {
            return BadRequest(new { error = "InvalidBrowserFile" });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or RegexMatchTimeoutException)
        {
            return Unavailable();
        }
        // Playback runs only after the key is confirmed and sits outside the try, so its
        // exceptions are not mapped to 400 or 409.
        return await PlayableFilePlayback.FromCacheKey(Request.HttpContext, key);
    }

    [HttpGet("native-fallback")]
    [RemoteAccessible(true, PathParameters = ["key"])]
    [SwaggerOperation(OperationId = "ValidateManagedResourceNativeFallback")]
    public async Task<IActionResult> NativeFallback(int id, string key, DataOrigin origin = DataOrigin.Chapter)
    {
        try
        {
            // Only emptiness and a 4096-character limit are checked here; the key is not required
            // to be a browser-file key.
            if (string.IsNullOrWhiteSpace(key) || key.Length > 4096)
                return BadRequest(new { error = "InvalidBrowserFile", message = "Choose a file belonging to this resource." });
            var resource = await resources.Get(id, ResourceAdditionalItem.None);
            if (resource is null) return Missing();
            var options = await profiles.GetEffectivePlayableFileOptions(resource);
            // The answer is wrapped as code 0 with a boolean result.
            return Ok(new
            {
                code = 0,
                result = ManagedLibraryBrowserFiles.CanExplicitlyOpenUnconfiguredFile(resource, options, origin, key)
            });
        }
        catch (ArgumentException)
        {
            return BadRequest(new { error = "InvalidBrowserFile", message = "Choose a valid resource file." });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or RegexMatchTimeoutException)
        {
            return Unavailable();
        }
    }

    private IActionResult Missing() => NotFound(new { error = "ResourceNotFound", message = "The resource no longer exists." });

    /// <summary>
    /// Storage and permission failures are reported as 409 Conflict.
    /// </summary>
    private IActionResult Unavailable() => StatusCode(409, new
    {
        error = "ResourceFilesUnavailable",
        message = "The resource's files could not be read. Check its storage connection and permissions."
    });

    /// <summary>
    /// Not routed as an action; Media uses it. Keys must pass the browser-file format check and
    /// equal a candidate's key with the same origin, compared by ordinal string equality.
    /// </summary>
    [NonAction]
    public static bool IsDiscoveredBrowserFile(IEnumerable<PlayableItem> candidates, DataOrigin origin, string key) =>
        ManagedLibraryBrowserFiles.BrowserFile(key) && candidates.Any(i =>
            i.Origin == origin && i.Key == key);
}
