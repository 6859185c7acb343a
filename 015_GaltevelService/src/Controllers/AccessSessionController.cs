using Bootstrap.Components.Miscellaneous.ResponseBuilders;
using Bootstrap.Models.ResponseModels;
using Galtevel.Service.Components.Access;
using Galtevel.Service.Components.RemoteAccess;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using static Galtevel.Service.Components.Access.InstanceAccessSessions;

namespace Galtevel.Service.Controllers;

/// <summary>
/// The instance access password: the caller's session (open, locked or unlocked), unlocking and
/// locking it, and setting, changing or removing the password. The session routes stay reachable
/// while locked (InstanceAccessMiddleware lets them through).
/// </summary>
[ApiController]
[Route("access")]
public sealed class AccessSessionController(InstanceAccessSessions sessions) : ControllerBase
{
    [HttpGet("session")]
    [SwaggerOperation(OperationId = "GetAccessSession")]
    [RemoteAccessible]
    public SingletonResponse<string> Get() => new(sessions.Read(Request).State);

    [HttpPost("session")]
    [SwaggerOperation(OperationId = "UnlockAccessSession")]
    [RemoteAccessible]
    public IActionResult Unlock([FromBody] AccessUnlockInput input) => Answer(sessions.Unlock(HttpContext, input.Password));

    [HttpDelete("session")]
    [SwaggerOperation(OperationId = "LockAccessSession")]
    [RemoteAccessible]
    public BaseResponse Lock()
    {
        sessions.Lock(HttpContext);
        return BaseResponseBuilder.Ok;
    }

    /// <summary>Sets the password (no current one), changes it, or removes it with Disable.</summary>
    [HttpPut("password")]
    [SwaggerOperation(OperationId = "ChangeAccessPassword")]
    public IActionResult ChangePassword([FromBody] AccessPasswordInput input) =>
        Answer(sessions.ChangePassword(HttpContext, input.Current, input.Replacement, input.Disable));

    private IActionResult Answer(Result result) => result switch
    {
        Result.Success => Ok(BaseResponseBuilder.Ok),
        Result.InvalidPassword => StatusCode(StatusCodes.Status401Unauthorized, new { code = "InvalidPassword" }),
        Result.TooManyAttempts => StatusCode(StatusCodes.Status429TooManyRequests, new { code = "TooManyAttempts" }),
        Result.InvalidNewPassword => StatusCode(StatusCodes.Status400BadRequest, new { code = "InvalidNewPassword" }),
        _ => StatusCode(StatusCodes.Status409Conflict, new { code = "Conflict" })
    };
}

public sealed record AccessUnlockInput(string Password);

/// <summary>The current password (none while no password is set), the new one, or Disable to remove it.</summary>
public sealed record AccessPasswordInput(string? Current, string? Replacement, bool Disable = false);
