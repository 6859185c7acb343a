/*
 * Rolls back an Entity Framework Core schema migration by dropping the ResourceProcessingJobs
 * table.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    // ReSharper disable once InconsistentNaming
    public partial class AddResourceProcessingJobs : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also discards every row stored in it.
            migrationBuilder.DropTable(
                name: "ResourceProcessingJobs");
        }
    }
}
