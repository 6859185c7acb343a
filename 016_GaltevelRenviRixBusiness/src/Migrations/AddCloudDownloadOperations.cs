/*
 * Creates the CloudDownloadOperations table, where each row ties a download task to the link it
 * submitted, the download id it got back, the output directory and the creation time. Down drops
 * the table again.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    /// <summary>The links submitted to the cloud download center, one row per task.</summary>
    public partial class AddCloudDownloadOperations
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "CloudDownloadOperations",
                columns: t => new
                {
                    Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
                    DownloadTaskId = t.Column<int>(type: "INTEGER", nullable: false),
                    Link = t.Column<string>(type: "TEXT", nullable: false),
                    DownloadId = t.Column<string>(type: "TEXT", nullable: false),
                    OutputDirectory = t.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = t.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: t => t.PrimaryKey("PK_CloudDownloadOperations", x => x.Id));

            // The index is unique, so the database rejects a second row with the same
            // DownloadTaskId and a task can hold at most one operation.
            migrationBuilder.CreateIndex(
                name: "IX_CloudDownloadOperations_DownloadTaskId",
                table: "CloudDownloadOperations",
                column: "DownloadTaskId",
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops its index, so no separate DropIndex is needed here.
            migrationBuilder.DropTable(name: "CloudDownloadOperations");
        }
    }
}
