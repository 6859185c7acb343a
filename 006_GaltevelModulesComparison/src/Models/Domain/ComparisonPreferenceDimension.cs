namespace Galtevel.Modules.Comparison.Models.Domain;

/// <summary>What a comparison preference weighs when it ranks the members of a group.</summary>
public enum ComparisonPreferenceDimension
{
    MetadataCoverage = 1,
    Size = 2
}
