/*
 * Gives each member a weighted score from 0 to 100. For each rule with a positive weight, it takes
 * one raw number per member and divides it by the largest raw number among the members. It skips a
 * rule when any member lacks a value or when the largest value is zero. The final scale uses only
 * the weights of rules that were applied.
 */
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Modules.Comparison.Models.Domain;

namespace Galtevel.Modules.Comparison.Components;

internal static class ComparisonMemberScoring
{
    /// <summary>
    /// A value counts as present when it is non-null, is not blank or whitespace-only text, and is
    /// not an empty collection.
    /// </summary>
    private static bool HasValue(object? value)
    {
        return value switch
        {
            null => false,
            string text => !string.IsNullOrWhiteSpace(text),
            System.Collections.ICollection { Count: 0 } => false,
            _ => true
        };
    }

    internal static Dictionary<int, double> Score(IReadOnlyList<int> members,
        IReadOnlyDictionary<int, Resource> resources, IReadOnlyDictionary<int, long?> sizes,
        IReadOnlyList<ComparisonPreferenceWeight> weights)
    {
        var scores = members.ToDictionary(id => id, _ => 0d);
        var totalWeight = 0;
        foreach (var rule in weights.Where(rule => rule.Weight > 0))
        {
            // MetadataCoverage counts, across all property pools, the properties that have at
            // least one present value, and a missing Properties map counts as 0. Size uses the
            // precomputed size, which may be null.
            var raw = members.ToDictionary(id => id, id => rule.Dimension switch
            {
                ComparisonPreferenceDimension.MetadataCoverage => resources[id].Properties?.Values.Sum(pool =>
                    pool.Values.Count(property => property.Values?.Any(v => HasValue(v.BizValue)) == true)) ?? 0,
                ComparisonPreferenceDimension.Size => sizes[id],
                _ => throw new ArgumentOutOfRangeException(nameof(rule.Dimension))
            });
            if (raw.Values.Any(value => value == null))
            {
                // Normalization only means something when every member has the metric.
                continue;
            }

            var max = raw.Values.Max()!.Value;
            // A zero maximum would make every ratio NaN, so the rule is skipped and its weight is
            // not counted.
            if (max == 0)
            {
                continue;
            }

            // Only the weights of applied rules go into the divisor, so skipped rules do not pull
            // scores down.
            totalWeight += rule.Weight;
            foreach (var (id, value) in raw)
            {
                scores[id] += rule.Weight * ((double)value! / max);
            }
        }

        if (totalWeight > 0)
        {
            foreach (var id in members)
            {
                // Example: weights 3 and 1, with a member at ratio 1 on the first rule and 0.5 on
                // the second, give 3.5 × 100 / 4 = 87.5. If no rule applied, every score stays 0.
                scores[id] = scores[id] * 100 / totalWeight;
            }
        }

        return scores;
    }
}
