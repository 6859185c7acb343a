/*
 * Finds a terabox executable by checking a preferred directory and then each PATH entry, and
 * returns the first directory whose executable runs and reports an accepted version. Discover
 * builds the list of candidates and stops at the first hit. TryDiscoverAt runs the candidate with
 * --no-check-update --version under a ten-second limit and collects a bounded amount of standard
 * output. ReadVersion accepts only version 1.1.0. Missing files, timeouts, oversized output,
 * nonzero exit codes and launch failures give null, while cancellation by the caller propagates.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.RenviRix.Business.Components.Dependency.Discovery;
using Microsoft.Extensions.Logging;

namespace Galtevel.RenviRix.Business.Components.Dependency.Implementations.TeraBoxCli;

/// <summary>
/// Discovers the TeraBox CLI executable by searching the configured default
/// directory and the PATH environment variable for the terabox executable, then validating it
/// by running `terabox --no-check-update --version` and parsing the version output.
/// </summary>
public sealed class TeraBoxCliDiscoverer(ILoggerFactory loggerFactory) : IDiscoverer
{
    public async Task<(string Path, string Version)?> Discover(string defaultDirectory, CancellationToken ct)
    {
        var environmentPath = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The default directory is tried before the PATH entries; blank entries are dropped, and
        // exact duplicates are checked only once.
        foreach (var directory in new[] { defaultDirectory }.Concat(environmentPath.Split(Path.PathSeparator))
                     .Where(p => !string.IsNullOrWhiteSpace(p)).Distinct())
        {
            // On Windows a PATH entry may be wrapped in quotes, which Path.Combine would keep, so
            // they are stripped first.
            var normalizedDirectory = OperatingSystem.IsWindows() ? directory.Trim('"') : directory;
            var discovered = await TryDiscoverAt(normalizedDirectory, ct);
            if (discovered is not null)
            {
                return discovered;
            }
        }

        return null;
    }

    internal async Task<(string Directory, string Version)?> TryDiscoverAt(string directory, CancellationToken ct)
    {
        var executablePath = Path.Combine(directory, OperatingSystem.IsWindows() ? "terabox.exe" : "terabox");
        if (!File.Exists(executablePath))
        {
            return null;
        }

        // The linked source adds a ten-second limit to the caller's token; the catch below tells
        // the two apart by checking ct.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linkedCts.CancelAfter(TimeSpan.FromSeconds(10));

        try
        {
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo(executablePath)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };
            process.StartInfo.ArgumentList.Add("--no-check-update");
            process.StartInfo.ArgumentList.Add("--version");
            process.Start();

            void KillProcess()
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                {
                }
            }

            // Closing stdin lets the child see end of input rather than wait on it. When the token
            // fires, the registration kills the process, which also ends the pending read.
            process.StandardInput.Close();
            using var registration = linkedCts.Token.Register(KillProcess);

            // Standard error is drained at the same time and thrown away, so a full error pipe
            // cannot stall the child while stdout is read.
            var stderrDrain = process.StandardError.BaseStream.CopyToAsync(Stream.Null, CancellationToken.None);
            var output = new StringBuilder();
            var buffer = new char[4096];
            try
            {
                while (true)
                {
                    var read = await process.StandardOutput.ReadAsync(buffer.AsMemory(), linkedCts.Token);
                    if (read == 0)
                    {
                        break;
                    }

                    // Caps the captured output at 65,536 chars: with 63,000 already held, a
                    // 4,096-char read makes 67,096 and the probe is abandoned.
                    if (output.Length + read > 64 * 1024)
                    {
                        KillProcess();
                        return null;
                    }

                    output.Append(buffer, 0, read);
                }

                await process.WaitForExitAsync(linkedCts.Token);
                await stderrDrain;
                var version = process.ExitCode == 0 ? ReadVersion(output.ToString()) : null;
                return version is null ? null : (directory, version);
            }
            finally
            {
                // This runs on every exit path, so no child outlives the probe;
                // CancellationToken.None lets the wait finish even after a timeout.
                KillProcess();
                await process.WaitForExitAsync(CancellationToken.None);
                await stderrDrain;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the ten-second timeout arrives here, because the filter lets the caller's
            // cancellation propagate.
            return null;
        }
        catch (Exception ex) when (ex is IOException or Win32Exception or UnauthorizedAccessException)
        {
            loggerFactory.CreateLogger<TeraBoxCliDiscoverer>()
                .LogDebug("Skipping unavailable TeraBox CLI executable.");
            return null;
        }
    }

    internal static string? ReadVersion(string output)
    {
        // The whole output must be "terabox" plus a dotted triple, with at most one trailing
        // newline. "terabox 1.1.0\n" gives "1.1.0", while "terabox 1.2.0" or any extra text gives
        // null.
        var match = Regex.Match(output, @"\Aterabox (\d+\.\d+\.\d+)(?:\r?\n)?\z");
        return match.Success && Version.TryParse(match.Groups[1].Value, out var version) &&
               version == new Version(1, 1, 0)
            ? match.Groups[1].Value
            : null;
    }
}
