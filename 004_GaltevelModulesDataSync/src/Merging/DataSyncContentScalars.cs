using System.Text.Json.Nodes;

namespace Galtevel.Modules.DataSync.Merging;

/// <summary>
/// The per-leaf view of a resource content object the merge works over: a scalar is a
/// leaf; a nested object's members join the path with a '.'; an array is left out, except
/// one under the key <c>defaultValue</c>, which is kept whole as one leaf.
/// </summary>
public static class DataSyncContentScalars
{
    public static IReadOnlyDictionary<string, JsonNode?> Of(JsonObject content)
    {
        ArgumentNullException.ThrowIfNull(content);

        // Ordinal sorting keeps the key order independent of culture.
        var leaves = new SortedDictionary<string, JsonNode?>(StringComparer.Ordinal);
        foreach (var (key, node) in content)
        {
            switch (node)
            {
                case JsonObject nested:
                    // Only one level is flattened: a nested member is stored as is, even when it
                    // is itself an object or array.
                    foreach (var (subKey, subNode) in nested)
                        leaves[$"{key}.{subKey}"] = subNode;

                    break;
                case JsonArray when key == "defaultValue":
                    leaves[key] = node;
                    break;
                case JsonArray:
                    break;
                // A null value also lands here and stays as a null leaf.
                default:
                    leaves[key] = node;
                    break;
            }
        }

        return leaves;
    }
}
