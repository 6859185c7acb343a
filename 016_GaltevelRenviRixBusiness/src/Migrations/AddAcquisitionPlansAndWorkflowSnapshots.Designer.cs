using Galtevel.Abstractions.Components.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    public partial class AddAcquisitionPlansAndWorkflowSnapshots : Migration
    {
        /// <summary>
        /// The tables this migration rebuilds, as they stand after it; SQLite alters a column by
        /// rebuilding its table from this model.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity("AcquisitionTasks", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int?>("ResourceId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("CollectionId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("LeadKind")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LeadValue")
                        .HasMaxLength(2048)
                        .HasColumnType("TEXT");

                    b.Property<int?>("AcquisitionLeadId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("RecipeDefinitionId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("WorkflowRunId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PreparedContextJson")
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("WaitReason")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TargetDirectory")
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT");

                    b.Property<string>("PurchaseRecordJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("Error")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("BuilderId")
                        .HasColumnType("TEXT");

                    b.Property<string>("BuilderStateJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("Phase")
                        .HasColumnType("TEXT");

                    b.Property<string>("PlanHistoryJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("PlanJson")
                        .HasColumnType("TEXT");

                    b.Property<int>("PlanRevision")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SourceRefsJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("AcquisitionTasks");
                });
        }
    }
}
