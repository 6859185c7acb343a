/*
 * Reads and changes this node's display name under management/device-name. Get loads the stored
 * identity and reports whether the name is controlled by the environment. Put changes the name
 * through FederationStateStore only when the caller supplies the name and library epoch it expects
 * to replace. Access failures from the store become responses carrying the exception's own status
 * and error code.
 */
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Modules.Federation.Identity;
using Galtevel.Modules.Federation.Security;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Galtevel.Service.Controllers;

/// <summary>Administrative display name of a managed device node.</summary>
[ApiController]
[Route("management/device-name")]
public sealed class ManagedDeviceNameController(FederationStateStore store) : ControllerBase
{
    [HttpGet]
    [SwaggerOperation(OperationId = "GetManagedDeviceName")]
    public async Task<ManagedDeviceNameView> Get(CancellationToken ct)
    {
        var identity = await store.GetIdentityAsync(ct);
        // The environment-controlled flag is read from the store type on every call, so a client
        // can tell when an edit would not take effect.
        return new ManagedDeviceNameView(identity.Name, identity.LibraryEpoch,
            FederationStateStore.IsDisplayNameEnvironmentControlled);
    }

    [HttpPut]
    [SwaggerOperation(OperationId = "SetManagedDeviceName")]
    [ProducesResponseType(typeof(ManagedDeviceNameView), 200)]
    public async Task<IActionResult> Put([FromBody] ManagedDeviceNameInput input, CancellationToken ct)
    {
        // Both the expected name and a well-formed epoch are needed for a conditional change; the
        // new Name itself is passed on without checks here.
        if (!NodeRequestSignature.IsIdentifier(input.LibraryEpoch) ||
            string.IsNullOrWhiteSpace(input.ExpectedName))
            return BadRequest(new { error = "InvalidDeviceName", message = "A current name and library identity are required." });
        try
        {
            // Deliberately outside the library-mutation lock: editing a label must stay available
            // while a scan or property update is the reason the name appears stale.
            var identity = await store.ChangeDisplayNameAsync(
                input.Name, input.ExpectedName, input.LibraryEpoch, ct);
            // The response is built from the identity the store returns, with the
            // environment-controlled flag given as false.
            return Ok(new ManagedDeviceNameView(identity.Name, identity.LibraryEpoch, false));
        }
        catch (FederationAccessException ex)
        {
            // Status and error code come from the exception, so the store decides between
            // conflict, forbidden and similar outcomes.
            return StatusCode(ex.StatusCode, new { error = ex.ErrorCode, message = ex.Message });
        }
    }
}
