using Galtevel.Modules.DataSync.Abstractions;
using Galtevel.Modules.RemoteAccess.Abstractions.Models;
using Galtevel.Modules.RemoteAccess.Abstractions.Services;
using Microsoft.Extensions.DependencyInjection;
using Galtevel.Service.Components.RemoteAccess;
using SpecificAppService = Galtevel.Infrastructures.Components.App.AppService;

namespace Galtevel.Service.Components.DataSync;

/// <summary>
/// Reports whether this instance is the headless server from its own full identity
/// (<see cref="IServerSelfDescription"/>), falling back to the composition check
/// for consumers that do not register it.
/// </summary>
public sealed class ServiceDataSyncHostKind(IServiceProvider services) : IDataSyncHostKind
{
    /// <summary>
    /// A registered IServerSelfDescription takes precedence; otherwise the kind comes from the
    /// runtime mode and whether IManagedServerService is registered, counted as unregistered when
    /// the container cannot answer that query.
    /// </summary>
    public bool IsHeadless =>
        (services.GetService<IServerSelfDescription>()?.Kind
         ?? ServiceSelfDescription.KindOf(
             SpecificAppService.RuntimeMode,
             services.GetService<IServiceProviderIsService>()?.IsService(typeof(IManagedServerService)) ?? false))
        == ServerKind.Headless;
}
