using System.ComponentModel.DataAnnotations;

namespace Galtevel.Modules.Comparison.Models.Db;

/// <summary>A group of resources a comparison found alike; ResourceId is its primary member.</summary>
public record ComparisonResultGroupDbModel
{
    [Key]
    public int Id { get; set; }
    public int ResourceId { get; set; }
}

/// <summary>A resource in a comparison result group.</summary>
public record ComparisonResultGroupMemberDbModel
{
    [Key]
    public int Id { get; set; }
    public int GroupId { get; set; }
    public int ResourceId { get; set; }
    public bool IsSuggestedPrimary { get; set; }
    public double? PreferenceScore { get; set; }
    public long? SizeBytes { get; set; }
}

/// <summary>Two resources of a group that the comparison matched with each other.</summary>
public record ComparisonResultPairDbModel
{
    [Key]
    public int Id { get; set; }
    public int GroupId { get; set; }
    public int Resource1Id { get; set; }
    public int Resource2Id { get; set; }
}
