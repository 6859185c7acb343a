/*
 * Runs pinned Python download tools, gdown and gallery-dl, from private virtual environments built
 * on the configured Python runtime. CloudToolProcess starts an interpreter with inherited Python
 * and pip settings removed and returns its trimmed output, or throws on a nonzero exit.
 * CloudToolProxy turns the application's web proxy into proxy environment variables.
 * CloudPythonToolService finds each tool's environment through a pointer file kept per runtime
 * fingerprint, and checks it by importing the package and comparing the version it reports.
 * Installing builds a fresh environment, pip-installs the pinned version through the proxy,
 * verifies it, and then replaces the pointer.
 */
using Galtevel.Abstractions.Components.Network;
using Galtevel.RenviRix.Business.Components.Dependency.Abstractions;
using Galtevel.RenviRix.Business.Components.Dependency.Discovery;
using Galtevel.RenviRix.Business.Components.Dependency.Exceptions;
using Galtevel.RenviRix.Business.Components.Dependency.Models;
using Galtevel.Infrastructures.Components.App;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Galtevel.RenviRix.Business.Components.Dependency.Implementations.CloudTools;

public static class CloudToolProcess
{
    /// <summary>
    /// Redirects all three streams and skips the shell, so RunAsync can close standard input and
    /// read both outputs. Each argument goes into ArgumentList, so it reaches the child as one
    /// argument without manual quoting.
    /// </summary>
    public static ProcessStartInfo StartInfo(string executable, IEnumerable<string> arguments, string workingDirectory)
    {
        var start = new ProcessStartInfo(executable)
        {
            WorkingDirectory = workingDirectory, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };

        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // Removing these inherited variables keeps a user's module path, Python home, startup
        // script, user base or active virtual environment from changing what the child interpreter
        // loads.
        foreach (var variable in new[] {"PYTHONPATH", "PYTHONHOME", "PYTHONSTARTUP", "PYTHONUSERBASE", "VIRTUAL_ENV"})
            start.Environment.Remove(variable);

        start.Environment["PYTHONNOUSERSITE"] = "1";
        start.Environment["PYTHONUTF8"] = "1";
        // Pointing the pip config file and netrc at the null device makes both read as empty, so
        // no per-user pip settings or stored host credentials apply.
        var nullDevice = OperatingSystem.IsWindows() ? "NUL" : "/dev/null";
        start.Environment["PIP_CONFIG_FILE"] = nullDevice;
        start.Environment["NETRC"] = nullDevice;

        return start;
    }

    /// <summary>
    /// configure runs after StartInfo has built the environment, so a caller can add or override
    /// values, such as proxy variables, before the process starts.
    /// </summary>
    public static async Task<string> RunAsync(string executable, IEnumerable<string> arguments, string directory,
        CancellationToken ct, Action<ProcessStartInfo>? configure = null)
    {
        var start = StartInfo(executable, arguments, directory);
        configure?.Invoke(start);
        return await RunAsync(start, ct);
    }

    /// <summary>
    /// Returns trimmed standard output. Standard error is drained but discarded, and a nonzero exit
    /// throws with only the exit code in the message.
    /// </summary>
    public static async Task<string> RunAsync(ProcessStartInfo start, CancellationToken ct)
    {
        using var process = new Process {StartInfo = start};
        process.Start();

        // If ct is cancelled while the child runs, the whole process tree is killed; errors from a
        // process that has already exited are ignored. Disposing the registration ends this when
        // the method returns.
        await using var cancellation = ct.Register(() =>
        {
            try { process.Kill(true); }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
        });

        // Ensure interactive children can never wait for terminal input.
        process.StandardInput.Close();
        // Both pipes are read concurrently and started before the wait, so a child that fills one
        // pipe buffer cannot stall. They use CancellationToken.None because the reads end once the
        // process exits or is killed.
        var outputTask = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var errorTask = process.StandardError.ReadToEndAsync(CancellationToken.None);

        try
        {
            // On cancellation this throws OperationCanceledException, which propagates after the
            // finally block has cleaned up.
            await process.WaitForExitAsync(ct);
        }
        finally
        {
            // On every path, the process is killed if it is still running, fully reaped, and both
            // readers are drained before the Process is disposed.
            if (!process.HasExited)
                try { process.Kill(true); }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
            await process.WaitForExitAsync(CancellationToken.None);
            await Task.WhenAll(outputTask, errorTask);
        }

        var output = await outputTask;
        await errorTask;

        if (process.ExitCode != 0)
            throw new InvalidOperationException($"Cloud tool process failed (exit {process.ExitCode}).");

        return output.Trim();
    }
}

/// <summary>Environment representation of the centralized Galtevel outbound-proxy policy.</summary>
public static class CloudToolProxy
{
    /// <summary>
    /// ToString is overridden because the record's generated version would print Username and
    /// Password.
    /// </summary>
    public sealed record Settings(string Url, string? Username, string? Password)
    {
        public override string ToString() => "Cloud tool proxy settings";
    }

    /// <summary>Resolve the outbound proxy through Galtevel's network service.</summary>
    public static Settings? Resolve(IWebProxy proxy, Uri destination)
    {
        // A null result, or the destination itself, means the destination bypasses the proxy, so
        // no settings are returned.
        var uri = proxy.GetProxy(destination);
        if (uri == null || uri == destination) return null;

        // Any other scheme throws instead of letting the tool connect without the proxy.
        if (uri.Scheme is not ("http" or "https" or "socks4" or "socks5" or "socks5h"))
            throw new InvalidOperationException("The selected proxy scheme is not supported by cloud download tools.");

        string? username = null, password = null;
        if (!string.IsNullOrWhiteSpace(uri.UserInfo))
        {
            // User info is split at the first colon only: "a%40b:p:q" gives user "a@b" and
            // password "p:q". With no colon, the password is empty.
            var parts = uri.UserInfo.Split(':', 2);
            username = Uri.UnescapeDataString(parts[0]);
            password = parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : "";
        }

        var credential = proxy.Credentials?.GetCredential(uri, "Basic");
        if (!string.IsNullOrEmpty(credential?.UserName))
        {
            username = string.IsNullOrWhiteSpace(credential.Domain)
                ? credential.UserName
                : credential.Domain + "\\" + credential.UserName;
            password = credential.Password;
        }

        var sanitized = new UriBuilder(uri) {UserName = "", Password = ""}.Uri.GetLeftPart(UriPartial.Authority);
        return new Settings(sanitized, username, password);
    }

    public static void ApplyToEnvironment(ProcessStartInfo process, IWebProxy proxy, Uri destination)
    {
        // Both letter cases are cleared first, so an inherited proxy or bypass list never applies.
        // This holds even when Resolve returns null and the child connects directly.
        foreach (var variable in new[] {"HTTP_PROXY", "HTTPS_PROXY", "ALL_PROXY", "NO_PROXY", "http_proxy", "https_proxy", "all_proxy", "no_proxy"})
            process.Environment.Remove(variable);

        var settings = Resolve(proxy, destination);
        if (settings == null) return;

        var builder = new UriBuilder(settings.Url);
        // The credentials are escaped back into the URL's user info. A null password becomes
        // empty, giving "user:@host".
        if (settings.Username != null)
        {
            builder.UserName = Uri.EscapeDataString(settings.Username);
            builder.Password = Uri.EscapeDataString(settings.Password ?? "");
        }

        // The same URL goes into all three variables. NO_PROXY stays unset.
        process.Environment["HTTP_PROXY"] = builder.Uri.AbsoluteUri;
        process.Environment["HTTPS_PROXY"] = builder.Uri.AbsoluteUri;
        process.Environment["ALL_PROXY"] = builder.Uri.AbsoluteUri;
    }
}

public abstract class CloudPythonToolService : DependentComponentService
{
    private readonly CloudPythonRuntimeService _python;
    private readonly PythonRuntimeConfigurationService _configuration;
    /// <summary>
    /// Lets one PrepareForAsync at a time, per instance, build an environment and write the
    /// pointer.
    /// </summary>
    private readonly SemaphoreSlim _environmentGate = new(1, 1);
    private readonly GaltevelWebProxy _proxy;

    protected abstract string PackageName { get; }
    public abstract string ValidatedVersion { get; }
    public override bool IsRequired => false;
    public override IReadOnlyList<DependentComponentTarget> SupportedTargets => _python.SupportedTargets;
    protected override IEnumerable<Type> Dependencies => [typeof(CloudPythonRuntimeService)];
    /// <summary>
    /// Recomputed from a fresh capture on each read. It throws InvalidDataException if the pointer
    /// file is malformed.
    /// </summary>
    public string PythonExecutable => CaptureExecution().PythonExecutable;

    private sealed class ToolDiscoverer(CloudPythonToolService tool) : IDiscoverer
    {
        // Discovery follows Galtevel's configured source and never scans for other Python installations.
        // Package verification and provisioning are installer-owned, so ambient PYTHONPATH cannot mark
        // the dependency installed or participate in its runtime.
        public async Task<(string Path, string Version)?> Discover(string defaultDirectory, CancellationToken ct)
        {
            try
            {
                // The dependency counts as found only if re-probing the captured configuration
                // gives the same source fingerprint and the environment passes the import probe.
                // The result is defaultDirectory and the pinned version, not the environment path.
                var source = tool._configuration.Capture();
                var reconciled = await tool._configuration.ProbeAsync(source.Configuration, ct);
                return reconciled.Info.SourceFingerprint == source.Info.SourceFingerprint &&
                    await tool.IsReadyForAsync(source, ct)
                    ? (defaultDirectory, tool.ValidatedVersion)
                    : null;
            }
            catch when (!ct.IsCancellationRequested)
            {
                // Any failure other than the caller's cancellation means "not found". Cancellation
                // propagates.
                return null;
            }
        }

    }

    protected override IDiscoverer Discoverer => new ToolDiscoverer(this);

    protected CloudPythonToolService(ILoggerFactory loggerFactory, AppService appService, string directory,
        CloudPythonRuntimeService python, GaltevelWebProxy proxy, IServiceProvider services)
        : this(loggerFactory, appService.ComponentsPath, directory, python, proxy, services)
    {
    }

    internal CloudPythonToolService(ILoggerFactory loggerFactory, string componentsPath, string directory,
        CloudPythonRuntimeService python, GaltevelWebProxy proxy, IServiceProvider services)
        : base(loggerFactory, componentsPath, directory, services)
    {
        _python = python;
        _configuration = services.GetRequiredService<PythonRuntimeConfigurationService>();
        _proxy = proxy;
    }

    public PythonRuntimeExecution CaptureExecution() => ExecutionFor(_configuration.Capture());

    /// <summary>
    /// Applies the same fingerprint and probe check as discovery, but returns the execution. Probe
    /// errors other than cancellation fall through to DependencyNotInstalledException.
    /// </summary>
    public async Task<PythonRuntimeExecution> CaptureReadyExecutionAsync(CancellationToken ct)
    {
        var captured = _configuration.Capture();
        var execution = ExecutionFor(captured);

        try
        {
            var reconciled = await _configuration.ProbeAsync(captured.Configuration, ct);
            if (reconciled.Info.SourceFingerprint == captured.Info.SourceFingerprint &&
                await IsReadyExecutionAsync(execution, ct))
            {
                return execution;
            }
        }
        catch when (!ct.IsCancellationRequested) { }

        throw new DependencyNotInstalledException(KeyInLocalizer, DisplayName,
            $"Install or repair {DisplayName} in dependency management for the selected Python runtime.", Id);
    }

    /// <summary>
    /// Keeps one pointer per source fingerprint, so environments for different configured runtimes
    /// can exist side by side.
    /// </summary>
    private string Pointer(PythonRuntimeExecution source) =>
        Path.Combine(DefaultLocation, $"source-{source.Info.SourceFingerprint}.json");

    private static string ExecutableIn(string directory) =>
        Path.Combine(directory, OperatingSystem.IsWindows() ? "Scripts/python.exe" : "bin/python");

    /// <summary>
    /// Resolution order: the environment named in the pointer file first. Otherwise, in Managed
    /// mode, an existing venv-{version} directory. Otherwise the fingerprint-specific name, which
    /// may not exist; callers check for the interpreter file.
    /// </summary>
    internal PythonRuntimeExecution ExecutionFor(PythonRuntimeExecution source)
    {
        var pointer = Pointer(source);
        if (File.Exists(pointer))
        {
            var name = JsonSerializer.Deserialize<string>(File.ReadAllText(pointer));
            // Rejects any value with a directory part or without the "venv-" prefix, so the
            // pointer can only name a direct child of DefaultLocation.
            if (string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name || !name.StartsWith("venv-", StringComparison.Ordinal))
                throw new InvalidDataException("Invalid private Python environment pointer.");
            return source.WithPython(ExecutableIn(Path.Combine(DefaultLocation, name)));
        }

        var directory = Path.Combine(DefaultLocation, $"venv-{ValidatedVersion}");
        return source.WithPython(ExecutableIn(
            source.Configuration.Mode == Galtevel.RenviRix.Models.Configs.PythonRuntimeMode.Managed
            && Directory.Exists(directory)
                ? directory
                : Path.Combine(DefaultLocation, $"venv-{ValidatedVersion}-{source.Info.SourceFingerprint}")));
    }

    /// <summary>
    /// Checks only that the interpreter file exists and runs no probe.
    /// </summary>
    internal bool HasEnvironmentFor(PythonRuntimeExecution source) => File.Exists(ExecutionFor(source).PythonExecutable);

    internal Task<bool> IsReadyForAsync(PythonRuntimeExecution source, CancellationToken ct) =>
        IsReadyExecutionAsync(ExecutionFor(source), ct);

    internal async Task<bool> IsReadyExecutionAsync(PythonRuntimeExecution execution, CancellationToken ct)
    {
        // A missing interpreter returns false without starting a process.
        if (!File.Exists(execution.PythonExecutable)) return false;

        try
        {
            using var probe = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The probe gets 30 seconds. A timeout or any other failure returns false, and only
            // the caller's cancellation propagates.
            probe.CancelAfter(TimeSpan.FromSeconds(30));
            // The import name swaps hyphens for underscores ("gallery-dl" becomes "gallery_dl"),
            // while the metadata lookup keeps the distribution name.
            var import = PackageName.Replace("-", "_");
            // In isolated mode, the script imports ssl, the package and socks, asserts it runs
            // inside a virtual environment (sys.prefix differs from base_prefix), and prints the
            // installed version. The result is ready only if it equals ValidatedVersion exactly.
            var version = await execution.RunAsync(["-I", "-c",
                $"import sys,ssl,importlib.metadata as m; import {import}; import socks; assert sys.prefix != sys.base_prefix; print(m.version('{PackageName}'))"],
                DefaultLocation, probe.Token);
            return version == ValidatedVersion;
        }
        catch when (!ct.IsCancellationRequested) { return false; }
    }

    /// <summary>
    /// Reports the pinned version without querying the package index.
    /// </summary>
    public override Task<DependentComponentVersion?> GetLatestVersion(CancellationToken ct) =>
        Task.FromResult<DependentComponentVersion?>(new()
        {
            Version = ValidatedVersion,
            Description = $"{PackageName} {ValidatedVersion}; latest upstream documentation and tag validated 2026-10-19. Updates require adapter compatibility validation."
        });

    protected override async Task InstallCore(CancellationToken ct)
    {
        // The configuration source lock is taken before capturing and held through all of the
        // preparation.
        using var sourceLock = await _configuration.LockSourceAsync(ct);
        var source = _configuration.Capture();
        await PrepareForAsync(source, ct);
    }

    internal async Task PrepareForAsync(PythonRuntimeExecution source, CancellationToken ct)
    {
        await _environmentGate.WaitAsync(ct);
        try
        {
            // Re-checked inside the gate, so a caller that waited behind a finished install
            // returns without building again.
            if (await IsReadyForAsync(source, ct)) return;

            Directory.CreateDirectory(DefaultLocation);
            // A unique suffix means a new build never writes into an environment the current
            // pointer may name.
            var environment = Path.Combine(DefaultLocation,
                $"venv-{ValidatedVersion}-{source.Info.SourceFingerprint}-{Guid.NewGuid():N}");
            Directory.CreateDirectory(environment);
            // On Unix, the directory is restricted to owner read, write and execute.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(environment, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);

            var succeeded = false;
            try
            {
                // --copies copies the interpreter into the environment instead of symlinking it.
                await source.RunAsync(["-I", "-m", "venv", "--copies", environment], DefaultLocation, ct);
                var execution = source.WithPython(ExecutableIn(environment));
                // Pip runs isolated with no cache, no prompts and wheels only. It installs the
                // pinned package plus requests with its socks extra, which supplies the socks
                // module the probe imports. The proxy is resolved for the package index host.
                await execution.RunAsync(
                [
                    "-I", "-m", "pip", "--isolated", "install", "--disable-pip-version-check", "--no-input",
                    "--no-cache-dir", "--index-url", "https://pypi.org/simple", "--only-binary=:all:",
                    $"{PackageName}=={ValidatedVersion}", "requests[socks]"
                ], DefaultLocation, ct, start => CloudToolProxy.ApplyToEnvironment(start, _proxy, new Uri("https://pypi.org")));

                if (!await IsReadyExecutionAsync(execution, ct))
                    throw new InvalidOperationException($"The isolated {PackageName} installation did not pass verification.");

                // Keep previously ready environments usable if this installer is cancelled or fails.
                ct.ThrowIfCancellationRequested();

                // The pointer is written to a unique temporary file and then moved over the old
                // one with overwrite. The finally block removes the temporary file if the move did
                // not happen.
                var pointer = Pointer(source);
                var temporaryPointer = $"{pointer}.{Guid.NewGuid():N}.tmp";
                try
                {
                    await File.WriteAllTextAsync(temporaryPointer, JsonSerializer.Serialize(Path.GetFileName(environment)), ct);
                    File.Move(temporaryPointer, pointer, true);
                }
                finally
                {
                    if (File.Exists(temporaryPointer)) File.Delete(temporaryPointer);
                }

                // Set only after the pointer names the new environment. Before that, any failure
                // deletes the new directory.
                succeeded = true;
            }
            finally
            {
                // Unsuccessful transactions keep serving the previous ready environment.
                if (!succeeded) Directory.Delete(environment, true);
            }
        }
        finally
        {
            // Released in the outer finally, so a failed or cancelled install never leaves the
            // gate held.
            _environmentGate.Release();
        }
    }
}

/// <summary>
/// Supplies the gdown package, its localizer key, its component directory and its pinned version to
/// the shared base.
/// </summary>
public sealed class GdownService(ILoggerFactory loggerFactory, AppService appService, CloudPythonRuntimeService python,
    GaltevelWebProxy proxy, IServiceProvider services)
    : CloudPythonToolService(loggerFactory, appService, "gdown", python, proxy, services)
{
    public override string Id => "gdown-component-service";
    protected override string KeyInLocalizer => "Gdown";
    protected override string PackageName => "gdown";
    public override string ValidatedVersion => "6.4.2";
}

/// <summary>
/// Same shape for gallery-dl; its hyphen becomes an underscore in the probe's import.
/// </summary>
public sealed class GalleryDlService(ILoggerFactory loggerFactory, AppService appService, CloudPythonRuntimeService python,
    GaltevelWebProxy proxy, IServiceProvider services)
    : CloudPythonToolService(loggerFactory, appService, "gallery-dl", python, proxy, services)
{
    public override string Id => "gallery-dl-component-service";
    protected override string KeyInLocalizer => "GalleryDl";
    protected override string PackageName => "gallery-dl";
    public override string ValidatedVersion => "1.32.17";
}
