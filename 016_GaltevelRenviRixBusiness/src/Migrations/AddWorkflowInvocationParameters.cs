/*
 * Adds two nullable TEXT columns, ParametersJson on WorkflowDefinitions and ParameterBindingsJson
 * on WorkflowActivities, and Down drops the same two.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261029095505_AddWorkflowInvocationParameters")]
    public partial class AddWorkflowInvocationParameters : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, rows already in WorkflowDefinitions get null, so no
            // default value is needed.
            migrationBuilder.AddColumn<string>(
                name: "ParametersJson",
                table: "WorkflowDefinitions",
                type: "TEXT",
                nullable: true);

            // Existing activity rows likewise start with null here.
            migrationBuilder.AddColumn<string>(
                name: "ParameterBindingsJson",
                table: "WorkflowActivities",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values, so reapplying Up later leaves them null.
            migrationBuilder.DropColumn(
                name: "ParametersJson",
                table: "WorkflowDefinitions");

            // Each Down step undoes one AddColumn from Up.
            migrationBuilder.DropColumn(
                name: "ParameterBindingsJson",
                table: "WorkflowActivities");
        }
    }
}
