using Galtevel.Abstractions.Models.Db;
using Galtevel.Modules.Acquisition.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Artifacts;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.RenviRix.Business;

/// <summary>
/// The program's database (SQLite in the data directory), brought up to date at start by the
/// migrations in this assembly.
/// </summary>
public class GaltevelDbContext(DbContextOptions<GaltevelDbContext> options) : DbContext(options)
{
    public DbSet<ResourceDbModel> Resources { get; set; } = null!;
    public DbSet<ResourceProfileDbModel> ResourceProfiles { get; set; } = null!;
    public DbSet<AcquisitionTaskDbModel> AcquisitionTasks { get; set; } = null!;
    public DbSet<AcquisitionHandoffDbModel> AcquisitionHandoffs { get; set; } = null!;
    public DbSet<ProcessingPlanRevisionDbModel> ProcessingPlanRevisions { get; set; } = null!;
    public DbSet<ArtifactOperationBindingDbModel> ArtifactOperationBindings { get; set; } = null!;
    public DbSet<ArtifactLineageDbModel> ArtifactLineage { get; set; } = null!;
    public DbSet<ArtifactConsumerDbModel> ArtifactConsumers { get; set; } = null!;
    public DbSet<PostParserTaskDbModel> PostParserTasks { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        modelBuilder.Entity<ArtifactOperationBindingDbModel>().HasIndex(x => x.OperationId);
        modelBuilder.Entity<AcquisitionTaskDbModel>(b =>
        {
            b.HasIndex(x => x.WorkflowRunId);
            b.HasIndex(x => new { x.DeletedAt, x.Id });
        });
    }
}
