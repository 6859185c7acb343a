using Galtevel.Infrastructures.Components.App;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galtevel.RenviRix.Business.Components.Dependency.Abstractions;

/// <summary>
/// A component installed from files downloaded over HTTP: a version names its files by URL
/// (<see cref="GetDownloadUrls"/>), and <see cref="PostDownloading"/> installs the downloaded files.
/// </summary>
public abstract class HttpSourceComponentService(IServiceProvider services)
    : DependentComponentService(services.GetRequiredService<ILoggerFactory>(), services.GetRequiredService<AppService>(), null, services)
{
    private (DateTime Until, DependentComponentVersion? Version)? _latest;

    /// <summary>The application's default named client.</summary>
    protected HttpClient HttpClient => services.GetRequiredService<IHttpClientFactory>().CreateClient("Default");

    protected virtual TimeSpan LatestVersionCacheDuration => TimeSpan.FromHours(1);
    protected virtual TimeSpan LatestVersionFailureCacheDuration => TimeSpan.FromMinutes(5);

    /// <summary>The latest version, kept for the cache durations (a failure counts as no version).</summary>
    public async Task<DependentComponentVersion?> GetCachedLatestVersion(CancellationToken ct)
    {
        if (_latest is { } cached && cached.Until > DateTime.UtcNow) return cached.Version;
        DependentComponentVersion? version = null;
        try { version = await GetLatestVersion(ct); }
        catch (Exception e) when (e is not OperationCanceledException) { Logger.LogWarning(e, "Reading the latest version of {Component} failed", Id); }
        _latest = (DateTime.UtcNow + (version is null ? LatestVersionFailureCacheDuration : LatestVersionCacheDuration), version);
        return version;
    }

    /// <summary>URL to file name, for the given version on this platform.</summary>
    protected abstract Task<Dictionary<string, string>> GetDownloadUrls(DependentComponentVersion version, CancellationToken ct);

    protected virtual Task PostDownloading(List<string> files, CancellationToken ct) => Task.CompletedTask;
}
