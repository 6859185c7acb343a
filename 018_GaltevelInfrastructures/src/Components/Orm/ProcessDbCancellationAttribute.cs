using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Galtevel.Infrastructures.Components.Orm;

/// <summary>
/// A database query cancelled because the client went away ends the request quietly with 499
/// instead of an error.
/// </summary>
public sealed class ProcessDbCancellationAttribute : ExceptionFilterAttribute
{
    public override void OnException(ExceptionContext context)
    {
        if (context.Exception is OperationCanceledException && context.HttpContext.RequestAborted.IsCancellationRequested)
        {
            context.Result = new StatusCodeResult(499);
            context.ExceptionHandled = true;
        }
    }
}
