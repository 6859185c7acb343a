using Galtevel.Abstractions.Models.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261001070000_AddDownloadTaskCompletedAt")]
    public partial class AddDownloadTaskCompletedAt : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable: a task that finished before this change has no completion time.
            migrationBuilder.AddColumn<DateTime>(
                name: "CompletedAt",
                table: "DownloadTasks",
                type: "TEXT",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "CompletedAt",
                table: "DownloadTasks");
        }
    }
}
