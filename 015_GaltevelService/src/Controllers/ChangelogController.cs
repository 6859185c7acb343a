using System.Threading.Tasks;
using Galtevel.Service.Components.Changelog;
using Bootstrap.Models.ResponseModels;
using Microsoft.AspNetCore.Mvc;
using Galtevel.Service.Components.RemoteAccess;
using Galtevel.Service.Models.View;
using Swashbuckle.AspNetCore.Annotations;
using ChangelogViewModel = Galtevel.Service.Models.View.ChangelogViewModel;

namespace Galtevel.Service.Controllers;

/// <summary>
/// The ~/ prefix anchors these routes at the application root, giving /changelog/releases,
/// /changelog/range and /changelog/content.
/// </summary>
[Route("~/changelog")]
public class ChangelogController(ChangelogService changelogService) : Controller
{
    /// <summary>
    /// Get the full changelog index: latest version + every released version
    /// (with body) + every preview build. Powers the changelog page.
    /// </summary>
    [HttpGet("releases")]
    [SwaggerOperation(OperationId = "GetChangelogReleases")]
    [RemoteAccessible(true)]
    public async Task<SingletonResponse<ChangelogIndexViewModel>> GetReleases()
    {
        // RequestAborted is passed so the index lookup can be cancelled when the caller
        // disconnects.
        var index = await changelogService.GetIndexAsync(HttpContext.RequestAborted);
        return new SingletonResponse<ChangelogIndexViewModel>(index);
    }

    /// <summary>
    /// Fetch every changelog entry from (from, to] — used for cumulative
    /// updates when the local installation is more than one release
    /// behind the latest.
    /// </summary>
    [HttpGet("range")]
    [SwaggerOperation(OperationId = "GetChangelogRange")]
    [RemoteAccessible(true)]
    public async Task<SingletonResponse<ChangelogRangeViewModel>> GetRange(
        [FromQuery] string from, [FromQuery] string? to)
    {
        // Entries run from just after `from` up to and including `to`. `to` may be left out of the
        // query, and the resulting null goes to the service as is. The abort token lets the lookup
        // stop if the client disconnects.
        var result = await changelogService.GetRangeAsync(from, to, HttpContext.RequestAborted);
        return new SingletonResponse<ChangelogRangeViewModel>(result);
    }

    /// <summary>
    /// Fetch a single changelog entry by version.
    /// </summary>
    [HttpGet("content")]
    [SwaggerOperation(OperationId = "GetChangelog")]
    [RemoteAccessible(true)]
    public async Task<SingletonResponse<ChangelogViewModel>> Get([FromQuery] string version)
    {
        var entry = await changelogService.GetAsync(version, HttpContext.RequestAborted);
        return new SingletonResponse<ChangelogViewModel>(entry);
    }
}
