/*
 * Adds two single-column database indexes through an Entity Framework Core migration bound to
 * GaltevelDbContext, and removes them again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Galtevel.RenviRix.Business.Migrations
{
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261124085125_IndexThroughputOwnerLookups")]
    public partial class IndexThroughputOwnerLookups : Migration
    {
        /// <summary>
        /// CreateIndex is called without the unique flag, so both indexes are non-unique and rows
        /// may still share an OperationId or WorkflowRunId.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateIndex(
                name: "IX_ArtifactOperationBindings_OperationId",
                table: "ArtifactOperationBindings",
                column: "OperationId");

            migrationBuilder.CreateIndex(
                name: "IX_AcquisitionTasks_WorkflowRunId",
                table: "AcquisitionTasks",
                column: "WorkflowRunId");
        }

        /// <summary>
        /// Each index is dropped by the exact name that Up gave it, so renaming one in only one of
        /// the two methods makes rollback fail.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_ArtifactOperationBindings_OperationId",
                table: "ArtifactOperationBindings");

            migrationBuilder.DropIndex(
                name: "IX_AcquisitionTasks_WorkflowRunId",
                table: "AcquisitionTasks");
        }
    }
}
