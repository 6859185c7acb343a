/*
 * Indexes library bindings and root paths by normalized path key so callers can test whether a
 * path collides with them. The constructor fills three sets once, and Overlaps and SingleDirectory
 * only read them afterward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Galtevel.Modules.Acquisition.Renaming;
public sealed record ResourceNamingBinding(int Id, string Path);

public interface IResourceNamingLibrary
{
    Task<IReadOnlyList<ResourceNamingBinding>> GetBindingsAsync(CancellationToken ct);
    Task<string> QueueRenameAsync(int id, string expectedSource, string destinationParent, string name, string requestId);

    /// <summary>
    /// With this default, no roots are reported, so nothing is protected beyond the bindings
    /// themselves.
    /// </summary>
    Task<IReadOnlyCollection<string>> GetRootPathsAsync(CancellationToken ct) => Task.FromResult<IReadOnlyCollection<string>>([]);
}

internal sealed class ResourceNamingBindings
{
    private readonly Dictionary<string, List<ResourceNamingBinding>> _exact = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _ancestors = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _protected = new(StringComparer.OrdinalIgnoreCase);

    public ResourceNamingBindings(IEnumerable<ResourceNamingBinding> bindings, IEnumerable<string> rootPaths)
    {
        // A root and all of its ancestors are protected.
        foreach (var root in rootPaths) { var k = Key(root); _protected.Add(k); _protected.UnionWith(Ancestors(k)); }
        // Bindings with the same key share one list, and their ancestors mark the parent folders
        // of bound paths.
        foreach (var b in bindings) { var k = Key(b.Path); if (!_exact.TryGetValue(k, out var list)) _exact.Add(k, list = []); list.Add(b); foreach (var a in Ancestors(k)) _ancestors.Add(a); }
    }

    /// <summary>
    /// For example, "A\\b\\" becomes "A/b". Case is not changed here; it is ignored by the comparer
    /// on each set.
    /// </summary>
    internal static string Key(string path) => path.Replace('\\', '/').TrimEnd('/').Normalize();

    public bool Overlaps(string path)
    {
        var k = Key(path);
        // True when the path is a root or an ancestor of a root, is bound itself, contains a
        // binding, or lies inside one.
        return _protected.Contains(k) || _exact.ContainsKey(k) || _ancestors.Contains(k) || Ancestors(k).Any(_exact.ContainsKey);
    }

    public int? SingleDirectory(string root, IReadOnlyList<NamingSource>? sources)
    {
        if (sources is not { Count: 1 } || sources[0] is not { Directory: true } source) return null;
        var expected = Path.Combine(root, source.Path).Replace('\\', '/');
        var key = Key(expected);
        if (_protected.Contains(key) || _ancestors.Contains(key) || Ancestors(key).Any(_exact.ContainsKey)) return null;
        // An id is returned only when exactly one binding has this key and its raw path, with
        // slashes converted and trailing ones trimmed, equals expected case-sensitively.
        return _exact.TryGetValue(key, out var bindings) && bindings is { Count: 1 } && bindings[0].Path.Replace('\\', '/').TrimEnd('/') == expected
            ? bindings[0].Id : null;
    }

    private static IEnumerable<string> Ancestors(string path)
    {
        // Yields the nearest prefix first: "a/b/c" gives "a/b" then "a", and "/a" gives "".
        for (var index = path.LastIndexOf('/'); index >= 0; index = index == 0 ? -1 : path.LastIndexOf('/', index - 1)) yield return path[..index];
    }
}

internal sealed record NamingSource(string Path, bool Directory, string Fingerprint);
