/*
 * Screens actions for requests that carry a managedLibraryEpoch query value; a request without one
 * passes straight through. With one present, actions marked OwnerOnlyAcquisition are refused with
 * 403 before the node identity is looked up. Any other action then runs only if the value is a
 * valid identifier equal to the current library epoch; otherwise the request gets 409.
 */
using Galtevel.Modules.Federation.Identity;
using Galtevel.Modules.Federation.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Galtevel.Service.Components.Federation;

/// <summary>
/// Marks action methods that the epoch filter refuses whenever the request names an epoch.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class OwnerOnlyAcquisitionAttribute : Attribute;

public sealed class ManagedLibraryEpochFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var expected = context.HttpContext.Request.Query["managedLibraryEpoch"].ToString();
        if (string.IsNullOrEmpty(expected))
        {
            await next();
            return;
        }

        if (context.ActionDescriptor.EndpointMetadata.Any(item => item is OwnerOnlyAcquisitionAttribute))
        {
            context.Result = new ObjectResult(new
                { code = "ManagedAcquisitionReadOnly", message = "Manage acquisition tasks on the device that owns them." })
            {
                StatusCode = StatusCodes.Status403Forbidden
            };
            return;
        }

        var identity =
            await context.HttpContext.RequestServices.GetRequiredService<INodeIdentityProvider>()
                .GetAsync(context.HttpContext.RequestAborted);
        // A malformed value and a stale epoch get the same conflict response.
        if (!NodeRequestSignature.IsIdentifier(expected) || identity.LibraryEpoch != expected)
        {
            const string message = "This device's library was replaced. Refresh its resources before making changes.";
            context.Result = new ConflictObjectResult(new { code = "LibraryEpochChanged", message });
            return;
        }

        await next();
    }
}
