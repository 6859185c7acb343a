/*
 * Adds two columns to WorkflowNodeExecutions: a nullable JSON text column and a non-nullable
 * boolean flag. Down removes both again, discarding whatever they hold.
 */
using Galtevel.RenviRix.Business.Components.Configurations.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261030045056_WorkflowNodeInputMetadata")]
    public partial class WorkflowNodeInputMetadata : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows that existed before this migration simply hold null here.
            migrationBuilder.AddColumn<string>(
                name: "InputsJson",
                table: "WorkflowNodeExecutions",
                type: "TEXT",
                nullable: true);

            // The bool is stored as INTEGER. The default of false gives every existing row a
            // value, since this column allows no null.
            migrationBuilder.AddColumn<bool>(
                name: "InputsTruncated",
                table: "WorkflowNodeExecutions",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "InputsJson",
                table: "WorkflowNodeExecutions");

            migrationBuilder.DropColumn(
                name: "InputsTruncated",
                table: "WorkflowNodeExecutions");
        }
    }
}
