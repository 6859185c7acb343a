/*
 * Pairs a comparison dimension with a weight from 0 to 100, supplies a default set of weights, and
 * rejects weight lists that cannot be used.
 */
using System.ComponentModel.DataAnnotations;

namespace Galtevel.Modules.Comparison.Models.Domain;

public record ComparisonPreferenceWeight(ComparisonPreferenceDimension Dimension, [property: Range(0, 100)] int Weight)
{
    /// <summary>
    /// Returns a new list on each call, and it passes Validate because MetadataCoverage has a
    /// positive weight.
    /// </summary>
    public static List<ComparisonPreferenceWeight> Defaults() => [
        new(ComparisonPreferenceDimension.MetadataCoverage, 1),
        new(ComparisonPreferenceDimension.Size, 0)
    ];

    public static void Validate(IReadOnlyList<ComparisonPreferenceWeight> weights)
    {
        // Rejects an empty list, null entries, undefined dimensions, out-of-range weights,
        // all-zero weights or a repeated dimension, so [(Size, 0)] fails for having no positive
        // weight.
        if (weights.Count == 0 || weights.Any(w =>
                w == null || !Enum.IsDefined(w.Dimension) || w.Weight is < 0 or > 100) ||
            !weights.Any(w => w.Weight > 0) ||
            weights.Select(w => w.Dimension).Distinct().Count() != weights.Count)
        {
            throw new ArgumentException(
                "Provide distinct comparison dimensions with weights from 0 to 100 and at least one positive weight.");
        }
    }
}
