/*
 * Selects, validates and saves which Python interpreter the cloud tools run under: a bundled
 * managed build, an external executable, or a Conda environment. An apply holds the source
 * semaphore for the whole sequence. It normalizes the input, probes the interpreter with a script
 * that prints JSON, and proves the interpreter can build a throwaway venv. It then lets tools that
 * already had an environment prepare for the new one, saves the options and swaps the cached
 * PythonRuntimeExecution snapshot under its lock. Capture builds that snapshot lazily from saved
 * options, and PythonRuntimeExecution turns a snapshot into process start info, wrapping Conda
 * mode in `conda run`.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bootstrap.Components.Configuration.Abstractions;
using Galtevel.Infrastructures.Components.App;
using Galtevel.RenviRix.Business.Components.Dependency.Abstractions;
using Galtevel.RenviRix.Models.Configs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Galtevel.RenviRix.Business.Components.Dependency.Implementations.CloudTools;

public class PythonRuntimeConfigurationService
{
    private readonly IBOptionsManager<PythonRuntimeOptions> _options;
    private readonly IServiceProvider _services;
    private readonly string _components;
    /// <summary>
    /// Serializes whole apply operations across awaits, which a plain lock cannot span;
    /// LockSourceAsync hands it out as a disposable lease.
    /// </summary>
    private readonly SemaphoreSlim _sourceGate = new(1, 1);
    /// <summary>
    /// Guards _current so that Capture, CurrentConfiguration and the swap after saving all see one
    /// consistent snapshot.
    /// </summary>
    private readonly object _snapshotGate = new();
    /// <summary>
    /// Null until the first successful Capture or apply; once set, Capture returns it without
    /// rereading options.
    /// </summary>
    private PythonRuntimeExecution? _current;

    /// <summary>
    /// Prints one JSON object that ProbeAsync parses; importing ssl, venv and ensurepip makes the
    /// run fail if any is missing, and bits is pointer size times 8, so 64 on a 64-bit interpreter.
    /// </summary>
    internal const string ProbeScript = "import sys,platform,ssl,venv,ensurepip,json,struct; print(json.dumps({'version':platform.python_version(),'implementation':platform.python_implementation(),'machine':platform.machine(),'bits':struct.calcsize('P')*8,'executable':sys.executable,'basePrefix':sys.base_prefix,'cacheTag':sys.implementation.cache_tag}))";
    /// <summary>
    /// Runs inside the new venv: the assertion holds only when sys.prefix differs from
    /// sys.base_prefix, and VerifyIsolatedEnvironmentAsync compares the exact output "isolated-ok".
    /// </summary>
    internal const string IsolatedProbeScript = "import sys,ssl,ensurepip; assert sys.prefix != sys.base_prefix; print('isolated-ok')";

    public PythonRuntimeConfigurationService(IBOptionsManager<PythonRuntimeOptions> options, AppService app, IServiceProvider services)
        : this(options, app.ComponentsPath, services)
    {
    }

    internal PythonRuntimeConfigurationService(IBOptionsManager<PythonRuntimeOptions> options, string components, IServiceProvider services)
    {
        _options = options;
        _components = components;
        _services = services;
    }

    /// <summary>
    /// Fixed location of the managed build under the components path, e.g.
    /// &lt;components&gt;/cloud-python/python/bin/python3 on Linux.
    /// </summary>
    public string ManagedExecutable => Path.Combine(_components, "cloud-python", "python", OperatingSystem.IsWindows() ? "python.exe" : "bin/python3");

    public PythonRuntimeMode SelectedMode => CurrentConfiguration().Mode;

    /// <summary>
    /// Returns the cached snapshot or builds it once: managed mode describes the bundled
    /// interpreter without running it, while other modes need Runtime info saved by an earlier
    /// apply and throw without it.
    /// </summary>
    public PythonRuntimeExecution Capture()
    {
        lock (_snapshotGate)
        {
            if (_current != null) return _current;
            var configuration = Normalize(_options.Value.Configuration);
            var info = configuration.Mode == PythonRuntimeMode.Managed ? ManagedInfo() :
                (_options.Value.Runtime ?? throw new InvalidOperationException("The configured external Python has not been validated. Apply its configuration again."));
            return _current = new PythonRuntimeExecution(configuration, info);
        }
    }

    /// <summary>
    /// Built from constants alone; the fingerprint depends only on the executable path and the
    /// pinned version, so ProbeAsync reuses it for managed mode and the two always match.
    /// </summary>
    private PythonRuntimeInfo ManagedInfo() => new(
        "3.13.16", RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64",
        ManagedExecutable, Fingerprint("managed", ManagedExecutable, "3.13.16"));

    /// <summary>
    /// The caller must dispose the returned lease to release the gate; cancellation while waiting
    /// throws before any lease exists.
    /// </summary>
    internal async Task<IDisposable> LockSourceAsync(CancellationToken ct)
    {
        await _sourceGate.WaitAsync(ct);
        return new GateLease(_sourceGate);
    }

    private sealed class GateLease(SemaphoreSlim gate) : IDisposable
    {
        public void Dispose() => gate.Release();
    }

    /// <summary>
    /// Reprobes the snapshot's interpreter and compares fingerprints, so a binary replaced on disk
    /// after applying shows up as an error message instead of stale info; the caller's own
    /// cancellation still propagates.
    /// </summary>
    public async Task<PythonRuntimeConfigurationViewModel> GetConfigurationAsync(CancellationToken ct)
    {
        var configuration = CurrentConfiguration();
        try
        {
            var current = Capture();
            var probe = await ProbeAsync(current.Configuration, ct);
            if (probe.Info.SourceFingerprint != current.Info.SourceFingerprint)
                throw new InvalidOperationException("The selected Python changed on disk. Validate and apply its configuration again.");
            return new(configuration, current.Info);
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            return new(configuration, null, e.Message);
        }
    }

    /// <summary>
    /// Lists at most 25 entries: the managed entry, then the current configuration when it is not
    /// managed, then each existing interpreter found in PATH directories, deduplicated by full path
    /// with OS-appropriate case rules.
    /// </summary>
    public IReadOnlyList<PythonRuntimeCandidateViewModel> GetCandidates()
    {
        var result = new List<PythonRuntimeCandidateViewModel>
        {
            new("Galtevel managed Python", new()),
        };
        if (CurrentConfiguration().Mode != PythonRuntimeMode.Managed)
            result.Add(new("Currently configured Python", CurrentConfiguration()));

        var names = OperatingSystem.IsWindows() ? new[] { "python.exe", "python3.exe" } : new[] { "python3", "python" };
        var seen = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var directoryValue in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            // Relative and empty PATH entries are skipped, so the list never depends on the
            // working directory.
            if (!Path.IsPathFullyQualified(directoryValue)) continue;
            foreach (var name in names)
            {
                var path = Path.Combine(directoryValue, name);
                if (!File.Exists(path) || !seen.Add(Path.GetFullPath(path))) continue;
                result.Add(new(path, new()
                {
                    Mode = PythonRuntimeMode.External,
                    PythonExecutable = path,
                }));
                // The cap is checked only after adding a PATH hit, so the leading entries are
                // always kept.
                if (result.Count >= 25) return result;
            }
        }

        return result;
    }

    /// <summary>
    /// Dry run: it probes and builds a test venv but saves nothing, and the fourth argument reports
    /// that nothing was applied.
    /// </summary>
    public async Task<PythonRuntimeValidationViewModel> ValidateAsync(PythonRuntimeConfiguration input, CancellationToken ct)
    {
        try
        {
            var configuration = Normalize(input);
            var source = await ProbeAsync(configuration, ct);
            await VerifyIsolatedEnvironmentAsync(source, ct);
            return new(true, null, source.Info, false, CurrentConfiguration());
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            return new(false, e.Message, null, false, CurrentConfiguration());
        }
    }

    /// <summary>
    /// Rediscovery runs only after a successful apply, and its failures are only logged so the
    /// caller still receives the applied result.
    /// </summary>
    public async Task<PythonRuntimeValidationViewModel> ApplyAsync(PythonRuntimeConfiguration input, CancellationToken ct)
    {
        var result = await PrepareAndApplyAsync(input, ct);
        if (result.Applied)
        {
            try
            {
                await RefreshContextsAsync();
            }
            catch (Exception e)
            {
                _services.GetService<ILogger<PythonRuntimeConfigurationService>>()?.LogWarning(
                    e, "Python source was applied but dependency refresh failed.");
            }
        }

        return result;
    }

    private async Task<PythonRuntimeValidationViewModel> PrepareAndApplyAsync(PythonRuntimeConfiguration input, CancellationToken ct)
    {
        try
        {
            using var _ = await LockSourceAsync(ct);
            var configuration = Normalize(input);
            // The managed interpreter is installed first because ProbeAsync throws when the
            // executable is missing.
            if (configuration.Mode == PythonRuntimeMode.Managed)
                await _services.GetRequiredService<CloudPythonRuntimeService>()
                    .EnsureManagedInstalledAsync(ct, reportProgress: false);
            var candidate = await ProbeAsync(configuration, ct);
            await VerifyIsolatedEnvironmentAsync(candidate, ct);
            PythonRuntimeExecution? previous;
            // A failing Capture, e.g. for an external source never validated, just means there is
            // no previous environment to migrate from.
            try { previous = Capture(); }
            catch (Exception) { previous = null; }
            await PrepareToolsAsync(previous, candidate, ct);
            // Last cancellation point; after it the options save and the snapshot swap happen
            // together.
            ct.ThrowIfCancellationRequested();

            // Saving Runtime alongside Configuration lets Capture rebuild a non-managed snapshot
            // later without probing.
            await _options.SaveAsync(new()
            {
                Configuration = configuration with { },
                Runtime = candidate.Info,
            });
            lock (_snapshotGate)
            {
                _current = candidate;
            }
            return new(true, null, candidate.Info, true, configuration with { });
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            return new(false, e.Message, null, false, CurrentConfiguration());
        }
    }

    /// <summary>
    /// Prefers the live snapshot; the `with { }` copies keep callers from mutating the cached or
    /// options record.
    /// </summary>
    private PythonRuntimeConfiguration CurrentConfiguration()
    {
        lock (_snapshotGate)
        {
            return _current?.Configuration ?? _options.Value.Configuration with { };
        }
    }

    /// <summary>
    /// Asks only the tools that already have an environment for the previous runtime to prepare for
    /// the candidate; with no previous snapshot nothing is prepared, and any exception aborts the
    /// apply before saving.
    /// </summary>
    protected virtual async Task PrepareToolsAsync(
        PythonRuntimeExecution? previous, PythonRuntimeExecution candidate, CancellationToken ct)
    {
        foreach (CloudPythonToolService tool in new CloudPythonToolService[]
        {
            _services.GetRequiredService<GdownService>(),
            _services.GetRequiredService<GalleryDlService>(),
            _services.GetRequiredService<PyzipperService>(),
        })
        {
            if (previous != null && tool.HasEnvironmentFor(previous))
                await tool.PrepareForAsync(candidate, ct);
        }
    }

    /// <summary>
    /// Each service is rediscovered separately without cancellation, so one failure does not stop
    /// the rest.
    /// </summary>
    protected virtual async Task RefreshContextsAsync()
    {
        foreach (DependentComponentService service in new DependentComponentService[]
        {
            _services.GetRequiredService<CloudPythonRuntimeService>(),
            _services.GetRequiredService<GdownService>(),
            _services.GetRequiredService<GalleryDlService>(),
            _services.GetRequiredService<PyzipperService>(),
        })
        {
            try { await service.Discover(CancellationToken.None); }
            catch (Exception e)
            {
                _services.GetService<ILogger<PythonRuntimeConfigurationService>>()?.LogWarning(
                    e, "Python source was applied but dependency rediscovery failed.");
            }
        }
    }

    /// <summary>
    /// Resolves the interpreter path for the mode and runs ProbeScript in isolated mode (-I) under
    /// a 30-second limit. It then requires CPython 3.10 or later on 3.x and a 64-bit x64 or ARM64
    /// build, and in managed mode the exact pinned version.
    /// </summary>
    internal async Task<PythonRuntimeExecution> ProbeAsync(PythonRuntimeConfiguration configuration, CancellationToken ct)
    {
        var executable = configuration.Mode switch
        {
            PythonRuntimeMode.Managed => ManagedExecutable,
            PythonRuntimeMode.External => configuration.PythonExecutable,
            PythonRuntimeMode.Conda => Path.Combine(configuration.CondaPrefix, OperatingSystem.IsWindows() ? "python.exe" : "bin/python"),
            _ => throw new ArgumentException("Unknown Python runtime source."),
        };
        if (!File.Exists(executable))
            throw new InvalidOperationException("The Python executable does not exist on this server. Install managed Python or choose an existing executable.");

        // Temporary execution with empty info fields, used only to launch the probe;
        // PythonExecutable falls back to info.Executable.
        var source = new PythonRuntimeExecution(configuration, new("", "", executable, ""));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        string output;
        try
        {
            output = await source.RunAsync(["-I", "-c", ProbeScript], Path.GetDirectoryName(executable)!, timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new InvalidOperationException("Python validation timed out after 30 seconds.");
        }
        using var document = JsonDocument.Parse(output);
        var root = document.RootElement;
        var version = root.GetProperty("version").GetString()!;
        if (root.GetProperty("implementation").GetString() != "CPython" ||
            !Version.TryParse(version, out var parsed) || parsed.Major != 3 || parsed.Minor < 10)
            throw new InvalidOperationException("CPython 3.10 or later with ssl, venv and ensurepip is required.");
        if (configuration.Mode == PythonRuntimeMode.Managed && version != "3.13.16")
            throw new InvalidOperationException("The managed Python version does not match the reviewed version.");

        var rawMachine = root.GetProperty("machine").GetString()!.ToLowerInvariant();
        // Maps the spellings of platform.machine to two names, e.g. "AMD64" lowercases to "amd64"
        // and becomes x64.
        var architecture = rawMachine is "arm64" or "aarch64" ? "arm64" :
            rawMachine is "amd64" or "x86_64" ? "x64" : "unsupported";
        var bits = root.GetProperty("bits").GetInt32();
        if (bits != 64 || architecture == "unsupported")
            throw new InvalidOperationException("A 64-bit x64 or ARM64 Python runtime is required.");
        var executablePath = Path.GetFullPath(root.GetProperty("executable").GetString()!);
        var info = new FileInfo(executablePath);
        // Follows symlinks to the final target, so the size and write time in the fingerprint
        // belong to the real binary.
        if (info.LinkTarget != null) info = new FileInfo(info.ResolveLinkTarget(true)!.FullName);
        // External and Conda fingerprints cover the serialized configuration, the reported and
        // resolved paths, version, architecture, base prefix, cache tag, file size and write time,
        // so replacing the binary changes the result.
        var fingerprint = configuration.Mode == PythonRuntimeMode.Managed ? ManagedInfo().SourceFingerprint :
            Fingerprint(JsonSerializer.Serialize(configuration), executablePath, info.FullName, version, architecture,
                root.GetProperty("basePrefix").GetString()!, root.GetProperty("cacheTag").GetString()!,
                info.Length.ToString(), info.LastWriteTimeUtc.Ticks.ToString());
        return new(configuration, new PythonRuntimeInfo(version, architecture, executablePath, fingerprint));
    }

    private async Task VerifyIsolatedEnvironmentAsync(PythonRuntimeExecution source, CancellationToken ct)
    {
        // A unique directory per validation keeps concurrent runs apart; on Unix only the owning
        // user can read, write or enter it.
        var directory = Path.Combine(_components, "cloud-python", "validation-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            var environment = Path.Combine(directory, "venv");
            // --copies makes the venv hold copies of the interpreter instead of symlinks.
            await source.RunAsync(["-I", "-m", "venv", "--copies", environment], directory, timeout.Token);
            var python = Path.Combine(environment, OperatingSystem.IsWindows() ? "Scripts/python.exe" : "bin/python");
            // The venv interpreter keeps the source's configuration, so in Conda mode it still
            // runs through conda run.
            if (await source.WithPython(python).RunAsync(["-I", "-c", IsolatedProbeScript], directory, timeout.Token) != "isolated-ok")
                throw new InvalidOperationException("The selected Python could not create an isolated environment.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new InvalidOperationException("Creating the isolated Python environment timed out.");
        }
        finally
        {
            // Removes the validation directory on success, on failure and on timeout alike.
            Directory.Delete(directory, true);
        }
    }

    /// <summary>
    /// Rebuilds the record with only the fields its mode uses; managed input collapses to a fresh
    /// default record, which discards any paths it carried.
    /// </summary>
    internal static PythonRuntimeConfiguration Normalize(PythonRuntimeConfiguration input) => input.Mode switch
    {
        PythonRuntimeMode.Managed => new(),
        PythonRuntimeMode.External => new()
        {
            Mode = input.Mode,
            PythonExecutable = NormalizePath(input.PythonExecutable, "Python executable", executable: true),
        },
        PythonRuntimeMode.Conda => new()
        {
            Mode = input.Mode,
            CondaExecutable = NormalizePath(input.CondaExecutable, "Conda executable", executable: true),
            CondaPrefix = NormalizePath(input.CondaPrefix, "Conda environment", executable: false),
        },
        _ => throw new ArgumentException("Unknown Python runtime source."),
    };

    /// <summary>
    /// Joins the parts with NUL separators so ("ab","c") and ("a","bc") hash differently, then
    /// keeps the first 24 lowercase hex characters (96 bits) of the SHA-256.
    /// </summary>
    internal static string Fingerprint(params string[] parts)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\0', parts))))
            .ToLowerInvariant()[..24];
    }

    /// <summary>
    /// Requires a fully qualified path with no NUL or line breaks, and on Windows an executable
    /// must end in .exe; returns the canonical form, e.g. C:\py\..\py\python.exe becomes
    /// C:\py\python.exe.
    /// </summary>
    internal static string NormalizePath(string? path, string label, bool executable)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new ArgumentException($"{label} must be an absolute path on this server.");
        if (path.IndexOfAny(['\0', '\r', '\n']) >= 0)
            throw new ArgumentException($"{label} contains invalid characters.");
        if (executable && OperatingSystem.IsWindows() && !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"{label} must be an executable .exe, not a shell or batch command.");
        return Path.GetFullPath(path);
    }
}

/// <summary>
/// Pairs a configuration with its probed info and the interpreter to launch; the configuration is
/// copied both on construction and on each read.
/// </summary>
public sealed class PythonRuntimeExecution
{
    private readonly PythonRuntimeConfiguration _configuration;
    public PythonRuntimeConfiguration Configuration => _configuration with { };
    public PythonRuntimeInfo Info { get; }
    public string PythonExecutable { get; }

    public PythonRuntimeExecution(PythonRuntimeConfiguration configuration, PythonRuntimeInfo info, string? pythonExecutable = null)
    {
        _configuration = configuration with { };
        Info = info;
        // Defaults to the probed executable; WithPython overrides it, e.g. with the interpreter
        // inside a venv.
        PythonExecutable = pythonExecutable ?? info.Executable;
    }

    public PythonRuntimeExecution WithPython(string executable) => new(Configuration, Info, executable);

    public ProcessStartInfo StartInfo(IEnumerable<string> arguments, string directory)
    {
        // -B stops Python from writing .pyc files; Conda mode also sets PYTHONDONTWRITEBYTECODE on
        // the conda process.
        var pythonArguments = arguments.Prepend("-B").ToArray();
        if (Configuration.Mode != PythonRuntimeMode.Conda)
            return CloudToolProcess.StartInfo(PythonExecutable, pythonArguments, directory);

        // Launches the conda executable with run --prefix, followed by the interpreter path and
        // the Python arguments.
        var condaArguments = new List<string> { "run", "--no-capture-output", "--prefix", Configuration.CondaPrefix, PythonExecutable };
        condaArguments.AddRange(pythonArguments);
        var start = CloudToolProcess.StartInfo(Configuration.CondaExecutable, condaArguments, directory);
        start.Environment["PYTHONDONTWRITEBYTECODE"] = "1";
        return start;
    }

    /// <summary>
    /// configure runs after the start info is built, so callers can change the environment or other
    /// settings before launch.
    /// </summary>
    public Task<string> RunAsync(IEnumerable<string> arguments, string directory, CancellationToken ct,
        Action<ProcessStartInfo>? configure = null)
    {
        var start = StartInfo(arguments, directory);
        configure?.Invoke(start);
        return CloudToolProcess.RunAsync(start, ct);
    }
}
