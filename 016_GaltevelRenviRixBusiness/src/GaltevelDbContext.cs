/*
 * Lists every entity set the program stores, and each set's property name becomes its table name,
 * as with the PostParserTasks table that the parser's raw SQL names. OnModelCreating adds only
 * what the conventions cannot infer: the links from runs to their sources and node executions, and
 * the lookup and uniqueness indexes. A change here reaches the database only once a migration
 * carries it.
 */
using Galtevel.Abstractions.Models.Db;
using Galtevel.Modules.Acquisition.Abstractions.Models.Db;
using Galtevel.Modules.Federation.Models.Db;
using Galtevel.RenviRix.Business.Components.CollectionMemo.Models.Db;
using Galtevel.RenviRix.Business.Components.Downloader.Models.Db;
using Galtevel.Modules.Comparison.Models.Db;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Artifacts;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.RenviRix.Business;

/// <summary>
/// The program's database (SQLite in the data directory), brought up to date at start by the
/// migrations in this assembly.
/// </summary>
public class GaltevelDbContext(DbContextOptions<GaltevelDbContext> options) : DbContext(options), IComparisonDbContext
{
    /// <summary>
    /// The DbContext base assigns every set when the context is built, so the null-forgiving
    /// default is never read.
    /// </summary>
    public DbSet<ResourceDbModel> Resources { get; set; } = null!;
    public DbSet<ResourceProfileDbModel> ResourceProfiles { get; set; } = null!;
    public DbSet<AcquisitionTaskDbModel> AcquisitionTasks { get; set; } = null!;
    public DbSet<AcquisitionHandoffDbModel> AcquisitionHandoffs { get; set; } = null!;
    public DbSet<ProcessingPlanRevisionDbModel> ProcessingPlanRevisions { get; set; } = null!;
    public DbSet<WorkflowDefinitionDbModel> WorkflowDefinitions { get; set; } = null!;
    public DbSet<WorkflowActivityDbModel> WorkflowActivities { get; set; } = null!;
    public DbSet<WorkflowRunDbModel> WorkflowRuns { get; set; } = null!;
    public DbSet<WorkflowRunSourceDbModel> WorkflowRunSources { get; set; } = null!;
    public DbSet<WorkflowNodeExecutionDbModel> WorkflowNodeExecutions { get; set; } = null!;
    public DbSet<ArtifactOperationDbModel> ArtifactOperations { get; set; } = null!;
    public DbSet<ArtifactDbModel> Artifacts { get; set; } = null!;
    public DbSet<ArtifactOperationBindingDbModel> ArtifactOperationBindings { get; set; } = null!;
    public DbSet<ArtifactLineageDbModel> ArtifactLineage { get; set; } = null!;
    public DbSet<ArtifactConsumerDbModel> ArtifactConsumers { get; set; } = null!;
    public DbSet<MetadataSourceHeadDbModel> MetadataSourceHeads { get; set; } = null!;
    public DbSet<MetadataSourceChangeDbModel> MetadataSourceChanges { get; set; } = null!;
    public DbSet<DownloadTaskDbModel> DownloadTasks { get; set; } = null!;
    public DbSet<CloudDownloadOperationDbModel> CloudDownloadOperations { get; set; } = null!;
    public DbSet<ComparisonResultGroupDbModel> ComparisonResultGroups { get; set; } = null!;
    public DbSet<ComparisonResultGroupMemberDbModel> ComparisonResultGroupMembers { get; set; } = null!;
    public DbSet<ComparisonResultPairDbModel> ComparisonResultPairs { get; set; } = null!;
    /// <summary>
    /// This property name must stay PostParserTasks, because the facts SQL names that table
    /// directly.
    /// </summary>
    public DbSet<PostParserTaskDbModel> PostParserTasks { get; set; } = null!;
    public DbSet<CollectionMemoDbModel> CollectionMemos { get; set; } = null!;
    public DbSet<CollectionMemoRangeDbModel> CollectionMemoRanges { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        // A plain, non-unique index for looking up bindings by operation.
        modelBuilder.Entity<ArtifactOperationBindingDbModel>().HasIndex(x => x.OperationId);
        modelBuilder.Entity<WorkflowRunDbModel>(b =>
        {
            // Neither relation has a navigation back to the run; the WorkflowRunId on each child
            // row names its run.
            b.HasMany(x => x.Sources).WithOne().HasForeignKey(x => x.WorkflowRunId);
            b.HasMany(x => x.NodeExecutions).WithOne().HasForeignKey(x => x.WorkflowRunId);
        });
        modelBuilder.Entity<WorkflowActivityDbModel>().HasIndex(x => x.WorkflowDefinitionId);
        // Operations are looked up by intent key; this index does not make the keys unique.
        modelBuilder.Entity<ArtifactOperationDbModel>().HasIndex(x => x.IntentKey);
        modelBuilder.Entity<AcquisitionTaskDbModel>(b =>
        {
            b.HasIndex(x => x.WorkflowRunId);
            // A composite index on DeletedAt followed by Id, covering a filter on DeletedAt with
            // ordering by Id.
            b.HasIndex(x => new { x.DeletedAt, x.Id });
        });
        // Changes are indexed by revision, which does not make revisions unique.
        modelBuilder.Entity<MetadataSourceChangeDbModel>().HasIndex(x => x.Revision);
        // Allows at most one download task per managed download id, so a second row with the same
        // id fails when saved.
        modelBuilder.Entity<DownloadTaskDbModel>().HasIndex(x => x.ManagedDownloadId).IsUnique();
        // Likewise allows at most one cloud download operation per download task.
        modelBuilder.Entity<CloudDownloadOperationDbModel>().HasIndex(x => x.DownloadTaskId).IsUnique();
    }
}
