/*
 * Entity Framework Core migration that extends acquisition tasks with plan, builder, phase, title
 * and source-reference columns, adds a plan snapshot column to workflow runs, and makes ResourceId
 * and RecipeDefinitionId optional on acquisition tasks. Up applies these changes and Down reverses
 * each of them. Apart from PlanRevision, every added column is nullable, so existing rows stay
 * valid without a backfill.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Galtevel.RenviRix.Business.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261021121557_AddAcquisitionPlansAndWorkflowSnapshots")]
    public partial class AddAcquisitionPlansAndWorkflowSnapshots : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so workflow runs that already exist simply hold no snapshot
            // until code writes one.
            migrationBuilder.AddColumn<string>(
                name: "PlanSnapshotJson",
                table: "WorkflowRuns",
                type: "TEXT",
                nullable: true);

            // Relaxing ResourceId to nullable keeps the values of existing rows and lets new tasks
            // be saved without one; oldClrType and oldType describe the prior column so the change
            // can be rebuilt.
            migrationBuilder.AlterColumn<int>(
                name: "ResourceId",
                table: "AcquisitionTasks",
                type: "INTEGER",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "INTEGER");

            // RecipeDefinitionId gets the same relaxation as ResourceId, so a task may now have
            // neither reference set.
            migrationBuilder.AlterColumn<int>(
                name: "RecipeDefinitionId",
                table: "AcquisitionTasks",
                type: "INTEGER",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "INTEGER");

            // From here on, each text column is added as nullable, so rows inserted before this
            // migration read back null for all of them.
            migrationBuilder.AddColumn<string>(
                name: "BuilderId",
                table: "AcquisitionTasks",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "BuilderStateJson",
                table: "AcquisitionTasks",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Phase",
                table: "AcquisitionTasks",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PlanHistoryJson",
                table: "AcquisitionTasks",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PlanJson",
                table: "AcquisitionTasks",
                type: "TEXT",
                nullable: true);

            // PlanRevision is the only added column that is not nullable, so it needs defaultValue
            // 0; every existing task starts at revision 0.
            migrationBuilder.AddColumn<int>(
                name: "PlanRevision",
                table: "AcquisitionTasks",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "SourceRefsJson",
                table: "AcquisitionTasks",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Title",
                table: "AcquisitionTasks",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops all nine columns that Up added, and any data stored in them is lost on
            // rollback.
            migrationBuilder.DropColumn(
                name: "PlanSnapshotJson",
                table: "WorkflowRuns");

            migrationBuilder.DropColumn(
                name: "BuilderId",
                table: "AcquisitionTasks");

            migrationBuilder.DropColumn(
                name: "BuilderStateJson",
                table: "AcquisitionTasks");

            migrationBuilder.DropColumn(
                name: "Phase",
                table: "AcquisitionTasks");

            migrationBuilder.DropColumn(
                name: "PlanHistoryJson",
                table: "AcquisitionTasks");

            migrationBuilder.DropColumn(
                name: "PlanJson",
                table: "AcquisitionTasks");

            migrationBuilder.DropColumn(
                name: "PlanRevision",
                table: "AcquisitionTasks");

            migrationBuilder.DropColumn(
                name: "SourceRefsJson",
                table: "AcquisitionTasks");

            migrationBuilder.DropColumn(
                name: "Title",
                table: "AcquisitionTasks");

            // ResourceId becomes required again, and defaultValue 0 gives the column a default now
            // that null is no longer allowed.
            migrationBuilder.AlterColumn<int>(
                name: "ResourceId",
                table: "AcquisitionTasks",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "INTEGER",
                oldNullable: true);

            // RecipeDefinitionId is reverted the same way, back to a required column with a
            // default of 0.
            migrationBuilder.AlterColumn<int>(
                name: "RecipeDefinitionId",
                table: "AcquisitionTasks",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "INTEGER",
                oldNullable: true);
        }
    }
}
