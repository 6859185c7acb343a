using System.ComponentModel;
using System.Text.RegularExpressions;
using CliWrap;
using CliWrap.Buffered;
using Galtevel.RenviRix.Business.Components.Dependency.Discovery;
using Microsoft.Extensions.Logging;

namespace Galtevel.RenviRix.Business.Components.Dependency.Implementations.SevenZip;

/// <summary>
/// Finds the 7-Zip console in the default directory, then on PATH, by running it and reading the
/// version from its banner ("7-Zip 24.09 ...").
/// </summary>
public sealed class SevenZipDiscoverer(ILoggerFactory loggerFactory) : IDiscoverer
{
    public async Task<(string Path, string Version)?> Discover(string defaultDirectory, CancellationToken ct)
    {
        foreach (var directory in new[] { defaultDirectory }
                     .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                     .Where(p => !string.IsNullOrWhiteSpace(p)).Distinct())
        {
            if (await TryDiscoverAt(directory.Trim('"'), ct) is { } found) return found;
        }

        return null;
    }

    internal async Task<(string Path, string Version)?> TryDiscoverAt(string directory, CancellationToken ct)
    {
        var executable = Path.Combine(directory, OperatingSystem.IsWindows() ? "7z.exe" : "7zz");
        if (!File.Exists(executable)) return null;
        try
        {
            var result = await Cli.Wrap(executable).WithValidation(CommandResultValidation.None).ExecuteBufferedAsync(ct);
            var match = Regex.Match(result.StandardOutput, @"7-Zip(?: \([a-z]+\))? (\d+\.\d+)");
            return result.ExitCode == 0 && match.Success ? (directory, match.Groups[1].Value) : null;
        }
        catch (Exception ex) when (ex is IOException or Win32Exception or UnauthorizedAccessException or InvalidOperationException)
        {
            loggerFactory.CreateLogger<SevenZipDiscoverer>().LogDebug("Skipping unavailable 7-Zip executable.");
            return null;
        }
    }
}
