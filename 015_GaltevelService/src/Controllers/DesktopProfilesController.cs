/*
 * Exposes desktop workspace profiles over HTTP and resolves the profile service from request
 * services on each request. Listing still works without that service, returning an empty view,
 * while every other action fails through the Profiles property. When opening a profile reports a
 * launch, the finishing step is deferred until the response finishes or the request aborts.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Abstractions.Components.App;
using Galtevel.Modules.RemoteAccess.Abstractions.Components;
using Bootstrap.Components.Miscellaneous.ResponseBuilders;
using Bootstrap.Models.ResponseModels;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Galtevel.Service.Controllers;

[ApiController]
[Route("app/profiles")]
public sealed class DesktopProfilesController : ControllerBase
{
    /// <summary>
    /// Resolved again on every access, and throws InvalidOperationException when no
    /// IDesktopProfileService is registered, so Add, Update, Remove and Open fail rather than act.
    /// </summary>
    private IDesktopProfileService Profiles =>
        HttpContext.RequestServices.GetService(typeof(IDesktopProfileService)) as IDesktopProfileService
        ?? throw new System.InvalidOperationException("Workspaces are managed in the Galtevel desktop application.");

    [HttpGet]
    [SwaggerOperation(OperationId = "GetDesktopProfiles")]
    public SingletonResponse<DesktopProfilesView> Get()
        => new(HttpContext.RequestServices.GetService(typeof(IDesktopProfileService)) is IDesktopProfileService profiles
            ? profiles.Get()
            : new DesktopProfilesView(false, null, false, null, System.Array.Empty<DesktopProfileView>()));

    [HttpPost]
    [RunsOnUserMachine(Reason = "Workspaces register local desktop data directories.")]
    [SwaggerOperation(OperationId = "AddDesktopProfile")]
    public SingletonResponse<DesktopProfileView> Add([FromBody] DesktopProfileAddInput input)
        => new(Profiles.Add(input));

    [HttpPut("{id}")]
    [RunsOnUserMachine(Reason = "Workspaces configure this desktop application's launch registry.")]
    [SwaggerOperation(OperationId = "UpdateDesktopProfile")]
    public SingletonResponse<DesktopProfileView> Update(string id, [FromBody] DesktopProfileUpdateInput input)
        => new(Profiles.Update(id, input));

    [HttpDelete("{id}")]
    [RunsOnUserMachine(Reason = "Removing a workspace changes this desktop application's launch registry.")]
    [SwaggerOperation(OperationId = "RemoveDesktopProfile")]
    public BaseResponse Remove(string id)
    {
        Profiles.Remove(id);
        return BaseResponseBuilder.Ok;
    }

    [HttpPost("{id}/open")]
    [RunsOnUserMachine(Reason = "Opening a workspace activates or launches a local desktop process.")]
    [SwaggerOperation(OperationId = "OpenDesktopProfile")]
    public async Task<BaseResponse> Open(string id, [FromBody] DesktopProfileOpenInput input)
    {
        // Captured once so the deferred hand-off below reuses this instance instead of resolving
        // it through HttpContext again.
        var profiles = Profiles;
        var launched = await profiles.OpenAsync(id, input.CloseCurrent);
        if (launched)
        {
            // 响应完成与请求中断两条路径都可能触发交接,这里加一道防重入,
            // 保证 CompleteOpenAsync 只会被调用一次。
            var committed = 0;
            // Exchange returns the previous value, so the first caller sees 0 and runs
            // CompleteOpenAsync, and any later caller gets a completed task.
            Task HandOffAsync() => Interlocked.Exchange(ref committed, 1) == 0
                ? profiles.CompleteOpenAsync(id)
                : Task.CompletedTask;

            Response.OnCompleted(HandOffAsync);
            // The returned task is discarded, so any failure inside CompleteOpenAsync is not
            // observed on this path.
            HttpContext.RequestAborted.Register(() => _ = HandOffAsync());
        }

        return BaseResponseBuilder.Ok;
    }
}
