/*
 * Probes one directory for a 7-Zip console by running it without arguments and reading the version
 * from its output. A missing or failing executable yields null instead of an error.
 */
using System.ComponentModel;
using System.Text.RegularExpressions;
using CliWrap;
using CliWrap.Buffered;
using Microsoft.Extensions.Logging;

namespace Galtevel.RenviRix.Business.Components.Dependency.Implementations.SevenZip;

/// <summary>
/// Checks a directory for a working 7-Zip console by running it and reading the version from its
/// banner ("7-Zip 24.09 ...").
/// </summary>
public sealed class SevenZipDiscoverer(ILoggerFactory loggerFactory)
{
    internal async Task<(string Path, string Version)?> TryDiscoverAt(string directory, CancellationToken ct)
    {
        var executable = Path.Combine(directory, OperatingSystem.IsWindows() ? "7z.exe" : "7zz");
        if (!File.Exists(executable)) return null;
        try
        {
            var result = await Cli.Wrap(executable).WithValidation(CommandResultValidation.None).ExecuteBufferedAsync(ct);
            // The optional parenthesised lowercase word also accepts banners such as "7-Zip (a)
            // 24.09". Group 1 captures the major.minor version, for example 24.09.
            var match = Regex.Match(result.StandardOutput, @"7-Zip(?: \([a-z]+\))? (\d+\.\d+)");
            // Both a zero exit code and a banner match are required.
            return result.ExitCode == 0 && match.Success ? (directory, match.Groups[1].Value) : null;
        }
        catch (Exception ex) when (ex is IOException or Win32Exception or UnauthorizedAccessException or InvalidOperationException)
        {
            loggerFactory.CreateLogger<SevenZipDiscoverer>().LogDebug("Skipping unavailable 7-Zip executable.");
            return null;
        }
    }
}
