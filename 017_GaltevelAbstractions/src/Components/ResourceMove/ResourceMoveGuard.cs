namespace Galtevel.Abstractions.Components.ResourceMove;

/// <summary>
/// Named reservations of resources and paths that a move, rename or delete is working on, so that
/// two such operations never touch the same resource or an overlapping path at once.
/// </summary>
public sealed class ResourceMoveGuard
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (HashSet<int> Ids, string[] Paths)> _reservations = [];

    private static readonly StringComparison Comparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Reserves the ids and paths under the name; false, with the holder, when any is taken.</summary>
    public bool TryReserve(string reservation, IEnumerable<int> resourceIds, IEnumerable<string> paths, out string? conflict)
    {
        var ids = resourceIds.ToHashSet();
        var full = paths.Select(p => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p))).ToArray();
        lock (_gate)
        {
            conflict = _reservations.FirstOrDefault(r => r.Value.Ids.Overlaps(ids) ||
                r.Value.Paths.Any(held => full.Any(path => Overlaps(held, path)))).Key;
            if (conflict is not null) return false;
            _reservations[reservation] = (ids, full);
            return true;
        }
    }

    public void Release(string reservation)
    {
        lock (_gate) _reservations.Remove(reservation);
    }

    public bool IsResourceLocked(int resourceId)
    {
        lock (_gate) return _reservations.Values.Any(r => r.Ids.Contains(resourceId));
    }

    public HashSet<int> GetLockedResourceIds()
    {
        lock (_gate) return _reservations.Values.SelectMany(r => r.Ids).ToHashSet();
    }

    public string[] GetLockedPaths()
    {
        lock (_gate) return _reservations.Values.SelectMany(r => r.Paths).ToArray();
    }

    private static bool Overlaps(string a, string b) =>
        string.Equals(a, b, Comparison) ||
        a.StartsWith(b + Path.DirectorySeparatorChar, Comparison) ||
        b.StartsWith(a + Path.DirectorySeparatorChar, Comparison);
}
