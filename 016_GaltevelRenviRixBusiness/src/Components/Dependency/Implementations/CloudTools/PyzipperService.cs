/*
 * Registers pyzipper as a cloud Python tool pinned to version 0.4.0. The base
 * CloudPythonToolService receives the "pyzipper" name and the shared runtime, proxy and service
 * provider, while this class supplies the id, localizer key and package name.
 */
using Galtevel.Abstractions.Components.Network;
using Galtevel.Infrastructures.Components.App;
using Galtevel.RenviRix.Business.Components.Dependency.Abstractions;
using Microsoft.Extensions.Logging;

namespace Galtevel.RenviRix.Business.Components.Dependency.Implementations.CloudTools;

public sealed class PyzipperService(
    ILoggerFactory loggerFactory,
    AppService appService,
    CloudPythonRuntimeService python,
    GaltevelWebProxy proxy,
    IServiceProvider services)
    : CloudPythonToolService(loggerFactory, appService, "pyzipper", python, proxy, services)
{
    public const string ComponentId = "pyzipper-component-service";

    public override string Id => ComponentId;
    protected override string KeyInLocalizer => "Pyzipper";
    protected override string PackageName => "pyzipper";
    public override string ValidatedVersion => "0.4.0";

    /// <summary>
    /// Returns the pinned ValidatedVersion at once instead of querying a package index, so the
    /// reported latest version equals the validated one.
    /// </summary>
    public override Task<DependentComponentVersion> GetLatestVersion(CancellationToken ct) => Task.FromResult(new DependentComponentVersion
    {
        Version = ValidatedVersion,
        Description = "pyzipper 0.4.0; official release and authenticated ZIP reading verified 2026-11-04. " +
            "Explicit password encoding or structurally verified ZIP/ZIP64 media wrappers.",
    });
}
