using Microsoft.EntityFrameworkCore;

namespace Galtevel.Modules.Comparison.Models.Db;

/// <summary>The comparison result tables of the host's database.</summary>
public interface IComparisonDbContext
{
    DbSet<ComparisonResultGroupDbModel> ComparisonResultGroups { get; }
    DbSet<ComparisonResultGroupMemberDbModel> ComparisonResultGroupMembers { get; }
    DbSet<ComparisonResultPairDbModel> ComparisonResultPairs { get; }
}
