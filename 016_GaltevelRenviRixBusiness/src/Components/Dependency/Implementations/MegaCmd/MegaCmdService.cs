/*
 * Exposes MEGAcmd as an optional dependent component, using MegaCmdDiscoverer to find it and
 * MegaCmdRelease to install it on Linux. Executable paths are resolved per operating system
 * through the base class. InstallCore downloads the pinned package into a unique staging folder,
 * extracts and verifies it there, and then swaps it into the default location. Any previous copy
 * is kept in staging until the swap succeeds.
 */
using Galtevel.RenviRix.Business.Components.Dependency.Abstractions;
using Galtevel.RenviRix.Business.Components.Dependency.Discovery;
using Galtevel.RenviRix.Business.Components.Dependency.Models;
using Galtevel.Infrastructures.Components.App;
using Microsoft.Extensions.Logging;

namespace Galtevel.RenviRix.Business.Components.Dependency.Implementations.MegaCmd;

public sealed class MegaCmdService : DependentComponentService
{
    private readonly IHttpClientFactory _clients;

    public MegaCmdService(ILoggerFactory loggerFactory, AppService appService, IHttpClientFactory clients, IServiceProvider services)
        : base(loggerFactory, appService, "megacmd", services)
    {
        _clients = clients;
        Discoverer = new MegaCmdDiscoverer(loggerFactory);
    }

    public override string Id => "megacmd-component-service";
    protected override string KeyInLocalizer => "MegaCmd";
    public override bool IsRequired => false;
    public override IReadOnlyList<DependentComponentTarget> SupportedTargets => DependentComponentPlatforms.MegaCmd;
    protected override IDiscoverer Discoverer { get; }

    /// <summary>
    /// On Linux these names match the files MegaCmdRelease extracts; on Windows and macOS they
    /// match the files the discoverer requires.
    /// </summary>
    public string Executable => GetExecutableWithValidation(OperatingSystem.IsWindows()
        ? "MEGAclient.exe" : "mega-exec");

    public string ServerExecutable => GetExecutableWithValidation(OperatingSystem.IsWindows()
        ? "MEGAcmdServer.exe" : OperatingSystem.IsMacOS() ? "mega-cmd" : MegaCmdRelease.ServerFileName);

    /// <summary>
    /// The bundled Linux libraries are extracted to lib beside mega-exec.
    /// </summary>
    public string LibraryDirectory => Path.Combine(Path.GetDirectoryName(Executable)!, "lib");

    /// <summary>
    /// The result is fixed rather than fetched; 2.7.0 equals the minimum the discoverer accepts on
    /// Windows and macOS.
    /// </summary>
    public override Task<DependentComponentVersion?> GetLatestVersion(CancellationToken ct) => Task.FromResult<DependentComponentVersion?>(new()
    {
        Version = OperatingSystem.IsLinux() ? MegaCmdRelease.Version : "2.7.0",
        Description = "Reviewed official MEGAcmd packages. Linux managed installation requires glibc 2.35+, libstdc++ 12+ and libfuse.so.2. Windows/macOS use the official installer."
    });

    protected override async Task InstallCore(CancellationToken ct)
    {
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("Install MEGAcmd using the official operating-system installer, then rediscover it.");
        var asset = MegaCmdRelease.Select(DependentComponentPlatforms.CurrentArchitecture);
        // A GUID-named folder keeps concurrent or leftover installs apart and lets the download's
        // CreateNew succeed.
        var stage = Path.Combine(TempDirectory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        var retainStage = false;
        try
        {
            using var client = _clients.CreateClient("Default");
            client.Timeout = TimeSpan.FromMinutes(15);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Galtevel/1.0");
            var archive = Path.Combine(stage, "release.deb");
            using (var response = await client.GetAsync(asset.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                // Both the declared length and the bytes actually streamed are capped at 100 MiB,
                // because the header may be missing or wrong.
                if (response.Content.Headers.ContentLength > 100 * 1024 * 1024)
                    throw new InvalidDataException("MEGAcmd release is unexpectedly large.");
                await using var input = await response.Content.ReadAsStreamAsync(ct);
                await using var output = new FileStream(archive, FileMode.CreateNew);
                var buffer = new byte[81920];
                int count;
                long total = 0;
                while ((count = await input.ReadAsync(buffer, ct)) != 0)
                {
                    total += count;
                    if (total > 100 * 1024 * 1024) throw new InvalidDataException("MEGAcmd release is unexpectedly large.");
                    await output.WriteAsync(buffer.AsMemory(0, count), ct);
                }
            }
            await UpdateContext(c => c.InstallationProgress = 75);
            var verified = Path.Combine(stage, "verified");
            await MegaCmdRelease.ExtractVerifiedAsync(archive, verified, asset, ct);
            ct.ThrowIfCancellationRequested();
            var destination = Path.Combine(DefaultLocation, asset.DirectoryName);
            // If the destination already holds a verified copy of this release, nothing is moved,
            // and the finally block discards the staged files.
            if (await MegaCmdRelease.VerifyInstallationAsync(destination, asset, ct)) return;
            var previous = Path.Combine(stage, "previous");
            // The old copy is moved into staging rather than deleted, so it can be put back if the
            // next move fails.
            if (Directory.Exists(destination)) Directory.Move(destination, previous);
            try
            {
                Directory.Move(verified, destination);
            }
            catch
            {
                if (Directory.Exists(previous))
                {
                    try { Directory.Move(previous, destination); }
                    catch
                    {
                        // If restoring the old copy also fails, staging is kept, because it is now
                        // the only place that copy survives.
                        retainStage = true;
                        throw;
                    }
                }
                throw;
            }
        }
        finally
        {
            // Staging is removed after success or an ordinary failure, including the displaced
            // previous install.
            if (!retainStage && Directory.Exists(stage)) Directory.Delete(stage, true);
        }
    }
}
