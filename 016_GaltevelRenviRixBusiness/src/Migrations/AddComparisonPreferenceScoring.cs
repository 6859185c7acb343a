/*
 * Adds three nullable columns in Up and removes the same three in Down, so this schema step can be
 * applied and reverted: a floating-point score and an integer byte size on comparison result group
 * member rows, and a text column on comparison plans.
 */
using Galtevel.Abstractions.Components.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261202074954_AddComparisonPreferenceScoring")]
    public partial class AddComparisonPreferenceScoring : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in the table need no value and simply hold null after the
            // upgrade.
            migrationBuilder.AddColumn<double>(
                name: "PreferenceScore",
                table: "ComparisonResultGroupMembers",
                type: "REAL",
                nullable: true);

            // The long property is stored as INTEGER; nullable for the same reason as the score.
            migrationBuilder.AddColumn<long>(
                name: "SizeBytes",
                table: "ComparisonResultGroupMembers",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PreferenceWeightsJson",
                table: "ComparisonPlans",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any values written to them since Up ran.
            migrationBuilder.DropColumn(
                name: "PreferenceScore",
                table: "ComparisonResultGroupMembers");

            migrationBuilder.DropColumn(
                name: "SizeBytes",
                table: "ComparisonResultGroupMembers");

            migrationBuilder.DropColumn(
                name: "PreferenceWeightsJson",
                table: "ComparisonPlans");
        }
    }
}
