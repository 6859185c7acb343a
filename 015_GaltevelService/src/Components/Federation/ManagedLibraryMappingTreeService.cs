using Galtevel.Modules.Federation.Contracts;
using Galtevel.Modules.Federation.Identity;
using Galtevel.RenviRix.Business;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.Service.Components.Federation;

/// <summary>
/// The directories above this library's resource paths, one level per read, for a managing device
/// to map them to its own paths. A page continues after the node its encrypted cursor names.
/// </summary>
public sealed class ManagedLibraryMappingTreeService(
    GaltevelDbContext db, INodeIdentityProvider identities, ManagedLibraryMappingTreeTokens tokens)
{
    public const int MaximumLimit = 500;

    public static void ValidateRequest(string? parent, string? cursor, int limit)
    {
        ManagedLibraryMappingTreeTokens.ValidateInput(cursor!);
        if (limit is < 1 or > MaximumLimit || (parent is not null && ManagedLibraryMappingPaths.Normalize(parent) is null))
            throw new FederationQueryException("InvalidMappingTreeRequest", 422);
    }

    public async Task<ManagedLibraryMappingTreePage> ReadAsync(string? parent, string? cursor, int limit, CancellationToken ct)
    {
        ValidateRequest(parent, cursor, limit);
        var identity = await identities.GetAsync(ct);
        var level = parent is null ? null : ManagedLibraryMappingPaths.Normalize(parent);
        // The cursor is bound to the level it pages, so it cannot continue another one.
        var context = level is null ? "" : ManagedLibraryMappingPaths.Canonical(level);
        var after = cursor is null ? null : tokens.Read(identity, context, cursor);
        var paths = (await db.Resources.AsNoTracking().Select(r => r.Path).ToListAsync(ct))
            .Select(ManagedLibraryMappingPaths.Normalize).OfType<string>().ToList();
        var nodes = paths
            .Select(path => (Path: path, Node: Child(level, path)))
            .Where(x => x.Node is not null)
            .GroupBy(x => ManagedLibraryMappingPaths.Canonical(x.Node!), StringComparer.Ordinal)
            .Where(g => after is null || string.CompareOrdinal(g.Key, after) > 0)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Take(limit + 1)
            .ToList();
        var page = nodes.Take(limit).Select(g =>
        {
            var node = g.First().Node!;
            return new ManagedLibraryMappingTreeNode(node, ManagedLibraryMappingPaths.Name(node), g.Count(),
                g.Any(x => Child(node, x.Path) is not null));
        }).ToArray();
        var next = nodes.Count > limit ? tokens.Issue(identity, context, nodes[limit - 1].Key) : null;
        return new ManagedLibraryMappingTreePage(identity.LibraryEpoch, page, next);
    }

    /// <summary>
    /// The directory one level below <paramref name="level"/> (a root when it is null) that holds
    /// <paramref name="path"/>; null when the path is not below such a directory. A resource's own
    /// path is never a node.
    /// </summary>
    private static string? Child(string? level, string path)
    {
        if (level is null)
        {
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var root = !ManagedLibraryMappingPaths.IsWindows(path) ? "/"
                : path.StartsWith("//", StringComparison.Ordinal) ? $"//{parts[0]}/{parts[1]}"
                : path[..2] + "/";
            return ManagedLibraryMappingPaths.Canonical(root) == ManagedLibraryMappingPaths.Canonical(path) ? null : root;
        }

        if (!ManagedLibraryMappingPaths.Within(path, level)) return null;
        var prefix = level.TrimEnd('/');
        var rest = path[Math.Min(path.Length, prefix.Length + 1)..].Split('/');
        return rest.Length < 2 ? null : $"{prefix}/{rest[0]}";
    }
}
