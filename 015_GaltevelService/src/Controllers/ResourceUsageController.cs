/*
 * Returns a host resource usage snapshot on each GET, taken from the injected service at request
 * time and wrapped in a single-item response.
 */
using Galtevel.Service.Components.RemoteAccess;
using Galtevel.Service.Models.View;
using Galtevel.Service.Services;
using Bootstrap.Models.ResponseModels;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Galtevel.Service.Controllers;

/// <summary>
/// Live host-resource usage for the home panel, sampled on demand.
/// </summary>
[Route("~/app/resource-usage")]
public class ResourceUsageController : Controller
{
    private readonly ResourceUsageService _service;

    public ResourceUsageController(ResourceUsageService service)
    {
        _service = service;
    }

    /// <summary>
    /// NoStore with location None gives responses no-store and no-cache headers, so a stale sample
    /// is never reused.
    /// </summary>
    [HttpGet]
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    [RemoteAccessible(true)]
    [SwaggerOperation(OperationId = "GetResourceUsage")]
    public SingletonResponse<ResourceUsageViewModel> Get()
    {
        return new SingletonResponse<ResourceUsageViewModel>(_service.GetSnapshot());
    }
}
