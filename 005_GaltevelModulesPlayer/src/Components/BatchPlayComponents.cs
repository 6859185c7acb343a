/*
 * Batch play components: one finds a player executable, one starts it with the files as arguments
 * without waiting for it, and one keeps only existing, distinct files.
 */
using System.Diagnostics;
using Galtevel.Modules.Player.Abstractions.Components;

namespace Galtevel.Modules.Player.Components;

public sealed class DefaultPlayerExecutableLocator : IPlayerExecutableLocator
{
    public string? Locate(string executable)
    {
        // A rooted path is checked as given and never searched on PATH, so a missing rooted path
        // yields null.
        if (Path.IsPathRooted(executable)) return File.Exists(executable) ? executable : null;
        // On Windows a name without an extension is tried as name.exe, e.g. player becomes
        // player.exe; elsewhere, or when an extension is present, only the name as given is tried.
        var names = OperatingSystem.IsWindows() && !Path.HasExtension(executable) ? [executable + ".exe"] : new[] { executable };
        // PATH directories are tried in order with empty entries dropped, and the first existing
        // file wins; an unset PATH searches nothing and gives null.
        return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(directory => names.Select(name => Path.Combine(directory, name)))
            .FirstOrDefault(File.Exists);
    }
}

public sealed class ProcessBatchPlayLauncher : IBatchPlayProcessLauncher
{
    public void Launch(string executable, IReadOnlyList<string> files)
    {
        var start = new ProcessStartInfo(executable) { UseShellExecute = false };
        // ArgumentList passes each path as its own argument, so spaces inside a path stay within
        // that path.
        foreach (var file in files) start.ArgumentList.Add(file);
        // The process handle is disposed at once; the started player keeps running and is not
        // tracked.
        Process.Start(start)?.Dispose();
    }
}

/// <summary>Keeps the files that exist on this device, each once, in the given order.</summary>
public sealed class LocalBatchPlayFileResolver : IBatchPlayFileResolver
{
    /// <summary>
    /// Repeats are dropped ignoring case, so a.mkv and A.MKV count once and the first spelling
    /// stays.
    /// </summary>
    public IReadOnlyList<string> Resolve(IEnumerable<string> files) =>
        files.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
}
