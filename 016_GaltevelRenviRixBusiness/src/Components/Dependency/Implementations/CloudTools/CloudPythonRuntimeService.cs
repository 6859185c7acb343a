/*
 * Provides a Python runtime either as an app-managed download or as a user-selected external
 * interpreter, depending on the configured mode. In managed mode InstallCore leads to
 * EnsureManagedInstalledAsync, which returns early if the installed runtime validates. Otherwise
 * it calls GetDownloadUrls to pick the release asset for this OS and CPU, downloads it, and hands
 * it to PostDownloading for the SHA-256 check and CloudPythonRuntimeInstaller. GetDownloadUrls
 * stores the expected digest in _digest for PostDownloading, so the two must run in that order.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Galtevel.RenviRix.Business.Components.Dependency.Abstractions;
using Galtevel.RenviRix.Business.Components.Dependency.Discovery;
using Galtevel.RenviRix.Business.Components.Dependency.Models;
using Galtevel.RenviRix.Models.Configs;
using Microsoft.Extensions.DependencyInjection;

namespace Galtevel.RenviRix.Business.Components.Dependency.Implementations.CloudTools;

public sealed class CloudPythonRuntimeService(IServiceProvider serviceProvider) : HttpSourceComponentService(serviceProvider)
{
    private PythonRuntimeConfigurationService Configuration => serviceProvider.GetRequiredService<PythonRuntimeConfigurationService>();
    public const string PythonVersion = "3.13.16";
    public const string BuildVersion = "20261013";

    /// <summary>
    /// Holds the asset digest in sha256:&lt;hex&gt; form. GetDownloadUrls writes it and
    /// PostDownloading reads it, and it is null until GetDownloadUrls has run.
    /// </summary>
    private string _digest;
    /// <summary>
    /// Admits one caller at a time into EnsureManagedInstalledAsync, so overlapping calls do not
    /// download and install at once.
    /// </summary>
    private readonly SemaphoreSlim _managedGate = new(1, 1);
    public override string Id => "cloud-python-component-service";
    protected override string KeyInLocalizer => "CloudPython";
    public override bool IsRequired => false;
    protected override TimeSpan LatestVersionCacheDuration => TimeSpan.Zero;
    protected override TimeSpan LatestVersionFailureCacheDuration => TimeSpan.Zero;

    /// <summary>
    /// Auto-install is offered only when managed mode is selected and the base class also allows it
    /// on this platform.
    /// </summary>
    public override bool CanAutoInstallOnCurrentPlatform =>
        Configuration.SelectedMode == PythonRuntimeMode.Managed && base.CanAutoInstallOnCurrentPlatform;
    public override IReadOnlyList<DependentComponentTarget> SupportedTargets => DependentComponentPlatforms.CloudPython;

    public string PythonExecutable => Configuration.Capture().PythonExecutable;

    protected override IDiscoverer Discoverer => new PythonDiscoverer(Configuration);

    public override Task<DependentComponentVersion> GetLatestVersion(CancellationToken ct)
    {
        // In any mode other than managed, the reported latest version is the external
        // interpreter's own captured version.
        if (Configuration.Capture().Configuration.Mode != PythonRuntimeMode.Managed)
        {
            return Task.FromResult(new DependentComponentVersion
            {
                Version = Configuration.Capture().Info.PythonVersion,
                Description = "Using the selected external Python. Galtevel does not update or modify this base environment.",
            });
        }
        return Task.FromResult(new DependentComponentVersion
        {
            Version = PythonVersion,
            Description = "Application-owned CPython 3.13.16 (python-build-standalone 20261013); validated 2026-10-19.",
        });
    }

    protected override async Task InstallCore(CancellationToken ct)
    {
        // The lock from LockSourceAsync is held until this method returns, covering both the mode
        // check and the install or probe it leads to.
        using var sourceLock = await Configuration.LockSourceAsync(ct);
        var captured = Configuration.Capture();
        if (captured.Configuration.Mode == PythonRuntimeMode.Managed)
        {
            await EnsureManagedInstalledAsync(ct, reportProgress: true);
            return;
        }
        await Configuration.ProbeAsync(captured.Configuration, ct);
    }

    internal async Task EnsureManagedInstalledAsync(CancellationToken ct, bool reportProgress = false)
    {
        await _managedGate.WaitAsync(ct);
        try
        {
            // If the installed runtime already validates, nothing is downloaded. Any validation
            // error other than cancellation falls through to a fresh install.
            try { await ValidateRuntime(Path.Combine(DefaultLocation, "python"), ct); return; } catch (Exception) when (!ct.IsCancellationRequested) { }
            // GetDownloadUrls ignores this version argument and always builds the asset name from
            // PythonVersion.
            var downloaded = await GetDownloadUrls(new DependentComponentVersion { Version = PythonVersion }, ct);
            Directory.CreateDirectory(TempDirectory);
            var files = new List<string>();
            foreach (var (url, fileName) in downloaded)
            {
                await serviceProvider.GetRequiredService<Modules.Downloader.Abstractions.IHttpDownloader>().DownloadAsync(new Modules.Downloader.Models.HttpDownloadRequest(url, TempDirectory)
                {
                    FileName = fileName,
                    HttpClientName = "Default",
                }, async (percentage, _) =>
                {
                    if (reportProgress)
                    {
                        // Download progress maps onto 0 to 90, so 50 percent downloaded reports 45
                        // and a finished download reports 90.
                        await UpdateContext(c => c.InstallationProgress = percentage * 90 / 100);
                    }
                }, ct);
                // PostDownloading calls Single on this list, so exactly one file must be
                // collected.
                files.Add(Path.Combine(TempDirectory, fileName));
            }
            await PostDownloading(files, ct);
        }
        finally
        {
            _managedGate.Release();
        }
    }

    protected override async Task<Dictionary<string, string>> GetDownloadUrls(DependentComponentVersion version, CancellationToken ct)
    {
        // The target triple is picked by OS, then by CPU. Any OS other than Windows or macOS uses
        // the Linux triple, and CPUs other than x64 and arm64 throw.
        var target = OperatingSystem.IsWindows() ? RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x86_64-pc-windows-msvc",
            Architecture.Arm64 => "aarch64-pc-windows-msvc",
            _ => throw new PlatformNotSupportedException("Cloud Python requires x64 or arm64.")
        } : OperatingSystem.IsMacOS() ? RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x86_64-apple-darwin",
            Architecture.Arm64 => "aarch64-apple-darwin",
            _ => throw new PlatformNotSupportedException("Cloud Python requires x64 or arm64.")
        } : RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "x86_64-unknown-linux-gnu",
            Architecture.Arm64 => "aarch64-unknown-linux-gnu",
            _ => throw new PlatformNotSupportedException("Cloud Python requires x64 or arm64.")
        };
        // The asset name combines the two version constants with the target triple and must match
        // a release asset name exactly.
        var name = $"cpython-{PythonVersion}+{BuildVersion}-{target}-install_only.tar.gz";
        using var request = new HttpRequestMessage(HttpMethod.Get,
            "https://api.github.com/repos/astral-sh/python-build-standalone/releases/tags/20261013");
        request.Headers.UserAgent.ParseAdd("Galtevel/1.0");
        using var response = await HttpClient.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // Single throws when no asset, or more than one, carries exactly that name.
        var asset = document.RootElement.GetProperty("assets").EnumerateArray()
            .Single(a => a.GetProperty("name").GetString() == name);
        _digest = asset.GetProperty("digest").GetString();
        // Only digests with the sha256: prefix are accepted, because PostDownloading strips those
        // seven characters and compares the rest against a SHA-256 hash.
        if (_digest == null || !_digest.StartsWith("sha256:", StringComparison.Ordinal)) throw new InvalidOperationException("The Python release has no SHA-256 digest.");
        var url = asset.GetProperty("browser_download_url").GetString();
        return new Dictionary<string, string> { [url] = name };
    }

    protected override async Task PostDownloading(List<string> files, CancellationToken ct)
    {
        await using (var archive = File.OpenRead(files.Single()))
        {
            // Convert.ToHexString returns uppercase hex, so the comparison ignores case.
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(archive, ct));
            if (!actual.Equals(_digest[7..], StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Python download SHA-256 does not match the official release digest.");
            }
        }

        // The installer validates the extracted copy with ValidateRuntime and uses TempDirectory
        // as its scratch area.
        await CloudPythonRuntimeInstaller.InstallAsync(
            files.Single(),
            DefaultLocation,
            TempDirectory,
            ValidateRuntime,
            ct);
    }

    private static async Task ValidateRuntime(string runtimeDirectory, CancellationToken ct)
    {
        using var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The probe ends on caller cancellation or after 30 seconds, whichever comes first.
        probe.CancelAfter(TimeSpan.FromSeconds(30));
        // The -I flag runs the interpreter in isolated mode. The script imports several standard
        // modules and prints the version, which must equal PythonVersion exactly.
        var version = await CloudToolProcess.RunAsync(
            Path.Combine(runtimeDirectory, OperatingSystem.IsWindows() ? "python.exe" : "bin/python3"),
            new[] { "-I", "-c", "import platform, ssl, venv, ensurepip; print(platform.python_version())" },
            runtimeDirectory,
            probe.Token);
        if (version != PythonVersion)
        {
            throw new InvalidDataException("Cloud Python runtime verification failed.");
        }
    }

    private sealed class PythonDiscoverer(PythonRuntimeConfigurationService configuration) : IDiscoverer
    {
        public async Task<(string Path, string Version)?> Discover(string defaultDirectory, CancellationToken ct)
        {
            try
            {
                var captured = configuration.Capture();
                var probed = await configuration.ProbeAsync(captured.Configuration, ct);
                // If the probe's source fingerprint differs from the captured one, discovery
                // reports nothing.
                if (probed.Info.SourceFingerprint != captured.Info.SourceFingerprint)
                {
                    return null;
                }
                // Reports the folder that holds the interpreter executable, not the executable
                // path.
                return (Path.GetDirectoryName(probed.Info.Executable), probed.Info.PythonVersion);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Errors other than cancellation mean no interpreter is found, while cancellation
                // propagates.
                return null;
            }
        }
    }
}
