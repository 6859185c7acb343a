/*
 * Adds three nullable progress columns to the ResourceProcessingJobs table: the current step's
 * phase, its processed count and its total count. Down removes the same columns, so Down after Up
 * restores the table's earlier shape.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Galtevel.RenviRix.Business.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261015024150_AddResourceProcessingStepProgress")]
    public partial class AddResourceProcessingStepProgress : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows stay valid without a default value.
            migrationBuilder.AddColumn<string>(
                name: "CurrentStepPhase",
                table: "ResourceProcessingJobs",
                type: "TEXT",
                nullable: true);

            // Mapped as long, so counts beyond the 32-bit range fit.
            migrationBuilder.AddColumn<long>(
                name: "CurrentStepProcessedCount",
                table: "ResourceProcessingJobs",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "CurrentStepTotalCount",
                table: "ResourceProcessingJobs",
                type: "INTEGER",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored progress values, and reapplying Up brings the columns
            // back empty.
            migrationBuilder.DropColumn(
                name: "CurrentStepPhase",
                table: "ResourceProcessingJobs");

            migrationBuilder.DropColumn(
                name: "CurrentStepProcessedCount",
                table: "ResourceProcessingJobs");

            migrationBuilder.DropColumn(
                name: "CurrentStepTotalCount",
                table: "ResourceProcessingJobs");
        }
    }
}
