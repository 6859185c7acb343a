/*
 * An Entity Framework Core migration for GaltevelDbContext that adds three nullable TEXT columns
 * to the AcquisitionTasks table, plus a composite index on DeletedAt and Id. Down undoes Up in
 * reverse order, dropping the index first and then the three columns.
 */
using Galtevel.RenviRix.Business.Components.Db;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261120174300_RecordAcquisitionDeletionCleanup")]
    public partial class RecordAcquisitionDeletionCleanup : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows need no default value and read as null
            // after the upgrade.
            migrationBuilder.AddColumn<string>(
                name: "DeletedCleanupReasons",
                table: "AcquisitionTasks",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DeletedDeliveryCleanup",
                table: "AcquisitionTasks",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DeletedIntermediateCleanup",
                table: "AcquisitionTasks",
                type: "TEXT",
                nullable: true);

            // The index is ordered by DeletedAt and then by Id, so lookups or ordering on
            // DeletedAt can use Id as a tiebreak within the index.
            migrationBuilder.CreateIndex(
                name: "IX_AcquisitionTasks_DeletedAt_Id",
                table: "AcquisitionTasks",
                columns: new[] { "DeletedAt", "Id" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index covers only DeletedAt and Id, which this migration never adds, so both
            // columns remain after it is dropped.
            migrationBuilder.DropIndex(
                name: "IX_AcquisitionTasks_DeletedAt_Id",
                table: "AcquisitionTasks");

            migrationBuilder.DropColumn(
                name: "DeletedCleanupReasons",
                table: "AcquisitionTasks");

            migrationBuilder.DropColumn(
                name: "DeletedDeliveryCleanup",
                table: "AcquisitionTasks");

            migrationBuilder.DropColumn(
                name: "DeletedIntermediateCleanup",
                table: "AcquisitionTasks");
        }
    }
}
