/*
 * Adds two columns to DownloadTasks: a nullable ManagedDownloadId, which carries a unique index,
 * and a non-null UserStopped flag. Down undoes these steps in reverse order, dropping the index
 * before the column it covers.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    /// <summary>A download task carried out by the HTTP or BitTorrent manager names its job.</summary>
    public partial class AddManagedDownloadTasks
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows need no value. SQLite lets a unique index
            // hold many NULLs, so only tasks that have an id must differ.
            migrationBuilder.AddColumn<string>(
                name: "ManagedDownloadId",
                table: "DownloadTasks",
                type: "TEXT",
                nullable: true);

            // The boolean is stored as INTEGER, and defaultValue fills every existing row with
            // false, which the non-null column needs.
            migrationBuilder.AddColumn<bool>(
                name: "UserStopped",
                table: "DownloadTasks",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.CreateIndex(
                name: "IX_DownloadTasks_ManagedDownloadId",
                table: "DownloadTasks",
                column: "ManagedDownloadId",
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // SQLite cannot drop a column that an index still uses, so the index must go first.
            migrationBuilder.DropIndex(
                name: "IX_DownloadTasks_ManagedDownloadId",
                table: "DownloadTasks");

            migrationBuilder.DropColumn(
                name: "ManagedDownloadId",
                table: "DownloadTasks");

            migrationBuilder.DropColumn(
                name: "UserStopped",
                table: "DownloadTasks");
        }
    }
}
