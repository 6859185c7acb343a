/*
 * Adds three nullable TEXT columns to the ResourceProfiles table when applied and drops the same
 * three when rolled back, so Up and Down must stay in step whenever a column here is added or
 * renamed.
 */
#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Galtevel.RenviRix.Business;

namespace Galtevel.RenviRix.Business.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261014094303_AddSourceScopedResourceProfiles")]
    public partial class AddSourceScopedResourceProfiles : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The columns are nullable with no default, so rows already in the table get NULL in
            // each new column and no backfill runs.
            migrationBuilder.AddColumn<string>(
                name: "OpeningMode",
                table: "ResourceProfiles",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceDeviceId",
                table: "ResourceProfiles",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SourceLibraryEpoch",
                table: "ResourceProfiles",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any values stored in them; rolling back and then
            // reapplying brings the columns back holding only NULL.
            migrationBuilder.DropColumn(
                name: "OpeningMode",
                table: "ResourceProfiles");

            migrationBuilder.DropColumn(
                name: "SourceDeviceId",
                table: "ResourceProfiles");

            migrationBuilder.DropColumn(
                name: "SourceLibraryEpoch",
                table: "ResourceProfiles");
        }
    }
}
