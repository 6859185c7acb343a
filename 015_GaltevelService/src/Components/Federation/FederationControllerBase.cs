using Galtevel.Modules.Federation.Contracts;
using Galtevel.Modules.Federation.Security;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Galtevel.Service.Components.Federation;

/// <summary>A federation route: a refusal (FederationAccessException) answers its status with its code and message.</summary>
public abstract class FederationControllerBase : ControllerBase, IAsyncActionFilter
{
    [NonAction]
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var result = await next();
        if (result.Exception is not FederationAccessException ex) return;
        result.ExceptionHandled = true;
        result.Result = StatusCode(ex.StatusCode, new { error = ex.ErrorCode, message = ex.Message });
    }
}

public static class FederationServerController
{
    /// <summary>A request the route checks as invalid (FederationQueryException) answers its status with code, message and retry flag.</summary>
    public sealed class InvalidRequestAttribute : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext context)
        {
            if (context.Exception is not FederationQueryException ex) return;
            context.ExceptionHandled = true;
            context.Result = new ObjectResult(new { ex.Code, ex.Message, ex.Retryable }) { StatusCode = ex.StatusCode };
        }
    }
}
