using Galtevel.Abstractions.Components.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Galtevel.RenviRix.Business.Data.EntityFramework;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261025150233_AddAcquisitionTaskTombstone")]
    public partial class AddAcquisitionTaskTombstone : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A deleted task keeps its row with the time it was deleted.
            migrationBuilder.AddColumn<DateTime>(
                name: "DeletedAt",
                table: "AcquisitionTasks",
                type: "TEXT",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "DeletedAt",
                table: "AcquisitionTasks");
        }
    }
}
