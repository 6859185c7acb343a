/*
 * Checks a navigation tree of menus and first-level directories, returning an error message or
 * null when the layout is accepted. Validate checks the version, collection presence, size caps
 * and ID format, then walks Items through ValidateNodes. ValidateNodes recurses with one shared
 * ordinal ID set and one running counter, so uniqueness and the 1024-item cap apply across the
 * whole tree.
 */
using System.ComponentModel.DataAnnotations;

namespace Galtevel.RenviRix.Models.Configs;

public class UINavigationLayout
{
    public int Version { get; set; } = 1;
    public List<UINavigationNode> Items { get; set; } = [];
    public List<string> KnownCatalogIds { get; set; } = [];
    public Dictionary<string, string> DirectoryAliases { get; set; } = [];

    public string? Validate()
    {
        if (Version != 1) return "Unsupported navigation layout version.";
        if (Items == null || KnownCatalogIds == null || DirectoryAliases == null) return "Navigation layout collections are required.";
        if (KnownCatalogIds.Count > 2048 || DirectoryAliases.Count > 512) return "Navigation layout contains too many catalog entries.";
        if (KnownCatalogIds.Any(id => !ValidId(id)) || DirectoryAliases.Any(pair => !ValidId(pair.Key) || !ValidId(pair.Value))) return "Navigation layout contains an invalid catalog ID.";

        var ids = new HashSet<string>(StringComparer.Ordinal);
        var count = 0;
        return ValidateNodes(Items, false, ids, ref count);
    }

    private static string? ValidateNodes(IEnumerable<UINavigationNode> nodes, bool insideDirectory, ISet<string> ids, ref int count)
    {
        foreach (var node in nodes)
        {
            // The count rises before the node is inspected, so a null entry still counts toward
            // the cap.
            if (++count > 1024) return "Navigation layout contains too many items.";
            // Add returns false for an ID already seen at any level, so one ID under two
            // directories is rejected.
            if (node == null || !ValidId(node.Id) || !ids.Add(node.Id)) return "Navigation layout contains an invalid or duplicate item ID.";
            if (node.Kind is not ("menu" or "directory")) return "Navigation items must be menus or directories.";
            if (node.Kind == "directory")
            {
                if (insideDirectory) return "Menu directories must be at the first level.";
                // A null Name passes; only a supplied name must be non-blank, printable and at
                // most 80 characters.
                if (node.Name != null && (string.IsNullOrWhiteSpace(node.Name) || node.Name.Length > 80 || node.Name.Any(char.IsControl))) return "Menu directory names must contain 1 to 80 characters.";
                // Recursing with insideDirectory true makes any nested directory fail the
                // first-level check.
                var result = ValidateNodes(node.Children ?? [], true, ids, ref count);
                if (result != null) return result;
            }
            else if (node.Name != null || node.Children?.Count > 0) return "Menus cannot be renamed or contain other items.";
        }
        return null;
    }

    /// <summary>
    /// A null ID fails too, since IsNullOrWhiteSpace is true for null.
    /// </summary>
    private static bool ValidId(string id) => !string.IsNullOrWhiteSpace(id) && id.Length <= 192 && !id.Any(char.IsControl);
}

public class UINavigationNode
{
    public string Id { get; set; } = string.Empty;
    public string Kind { get; set; } = "menu";
    public string? Name { get; set; }
    public bool Hidden { get; set; }
    public List<UINavigationNode>? Children { get; set; }
}
