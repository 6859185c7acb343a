/*
 * Base for outside programs that the application finds and installs under a shared components
 * path. A subclass supplies the id, targets, discoverer and InstallCore, and the base keeps one
 * mutable Context per instance with status, location, version, progress and error. Install marks
 * the context Installing, runs InstallCore and always rediscovers afterwards. The final status
 * therefore reflects what is found on disk, not whether InstallCore returned normally.
 */
using Galtevel.Infrastructures.Components.App;
using Galtevel.RenviRix.Business.Components.Dependency.Discovery;
using Galtevel.RenviRix.Business.Components.Dependency.Exceptions;
using Galtevel.RenviRix.Business.Components.Dependency.Models;
using Microsoft.Extensions.Logging;

namespace Galtevel.RenviRix.Business.Components.Dependency.Abstractions;

public enum DependentComponentStatus
{
    NotInstalled,
    Installing,
    Installed
}

/// <summary>Where a component was found, its version, and how far an installation has come.</summary>
public record DependentComponentContext
{
    public DependentComponentStatus Status { get; set; }
    public string? Location { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// Install sets this to 0 when it starts and to 100 when InstallCore returns.
    /// </summary>
    public int InstallationProgress { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// An outside program the application uses (a Python runtime, a cloud tool, ...): discovered in
/// its directory under the components path, installed there by <see cref="InstallCore"/>.
/// </summary>
public abstract class DependentComponentService
{
    private readonly string _componentsPath;
    private readonly string? _directoryName;

    protected DependentComponentService(ILoggerFactory loggerFactory, AppService appService, string? directoryName,
        IServiceProvider services) : this(loggerFactory, appService.ComponentsPath, directoryName, services)
    {
    }

    protected DependentComponentService(ILoggerFactory loggerFactory, string componentsPath, string? directoryName,
        IServiceProvider services)
    {
        // The logger category is the concrete subclass type, not this base class.
        Logger = loggerFactory.CreateLogger(GetType());
        _componentsPath = componentsPath;
        _directoryName = directoryName;
        Services = services;
    }

    protected ILogger Logger { get; }
    protected IServiceProvider Services { get; }
    public abstract string Id { get; }
    protected abstract string KeyInLocalizer { get; }
    public virtual string DisplayName => KeyInLocalizer;
    public virtual bool IsRequired => true;
    public abstract IReadOnlyList<DependentComponentTarget> SupportedTargets { get; }
    /// <summary>Components that must be installed before this one.</summary>
    protected virtual IEnumerable<Type> Dependencies => [];
    protected abstract IDiscoverer Discoverer { get; }
    /// <summary>
    /// When this is false, Install throws PlatformNotSupportedException before changing the
    /// context.
    /// </summary>
    public virtual bool CanAutoInstallOnCurrentPlatform => DependentComponentPlatforms.CanAutoInstall(SupportedTargets);
    public DependentComponentContext Context { get; } = new();

    /// <summary>The component's own directory under the components path (named after its id when no name is given).</summary>
    public string DefaultLocation => Path.Combine(_componentsPath, _directoryName ?? Id);
    /// <summary>
    /// Temporary files live in a .temp folder under the components path, with the same subfolder
    /// name as the default location.
    /// </summary>
    protected string TempDirectory => Path.Combine(_componentsPath, ".temp", _directoryName ?? Id);

    public abstract Task<DependentComponentVersion?> GetLatestVersion(CancellationToken ct);
    protected abstract Task InstallCore(CancellationToken ct);

    /// <summary>
    /// Writes to Context run under a lock on Context itself, so concurrent Discover and Install
    /// calls do not interleave their field updates.
    /// </summary>
    protected Task UpdateContext(Action<DependentComponentContext> update)
    {
        lock (Context) update(Context);
        return Task.CompletedTask;
    }

    public async Task<DependentComponentContext> Discover(CancellationToken ct)
    {
        // Only the default location is searched. A null result means not installed and clears both
        // location and version.
        var found = await Discoverer.Discover(DefaultLocation, ct);
        await UpdateContext(c =>
        {
            c.Status = found is null ? DependentComponentStatus.NotInstalled : DependentComponentStatus.Installed;
            c.Location = found?.Path;
            c.Version = found?.Version;
        });
        return Context;
    }

    public async Task Install(CancellationToken ct)
    {
        if (!CanAutoInstallOnCurrentPlatform)
            throw new PlatformNotSupportedException($"{DisplayName} cannot be installed automatically on this platform.");
        // The error is cleared at start so that a previous failure is not shown during a new
        // attempt.
        await UpdateContext(c => { c.Status = DependentComponentStatus.Installing; c.InstallationProgress = 0; c.Error = null; });
        try
        {
            await InstallCore(ct);
            await UpdateContext(c => c.InstallationProgress = 100);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Installing {Component} failed", Id);
            // The message is recorded and the exception rethrown, so callers see the failure as
            // well as the context.
            await UpdateContext(c => c.Error = e.Message);
            throw;
        }
        finally
        {
            // Rediscovery runs after success, failure or cancellation, and uses
            // CancellationToken.None so that even a cancelled install refreshes the status. It
            // replaces the Installing status.
            await Discover(CancellationToken.None);
        }
    }

    /// <summary>The named executable in the discovered location; throws when the component is not installed there.</summary>
    protected string GetExecutableWithValidation(string fileName)
    {
        // Relies on an earlier Discover having set Context.Location. Before that, the executable
        // is reported as not installed.
        var executable = Context.Location is null ? null : Path.Combine(Context.Location, fileName);
        if (executable is null || !File.Exists(executable))
            throw new DependencyNotInstalledException(KeyInLocalizer, DisplayName, $"{DisplayName} is not installed.", Id);
        return executable;
    }
}
