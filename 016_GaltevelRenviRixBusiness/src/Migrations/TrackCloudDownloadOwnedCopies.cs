using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261124124005_TrackCloudDownloadOwnedCopies")]
    public partial class TrackCloudDownloadOwnedCopies : Migration
    {
        private static readonly string[] TextColumns = ["OwnedCopyPath", "OwnedCopySha256", "OwnedCopyError"];

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Operations from before this change keep status 0: no copy was tracked for them.
            migrationBuilder.AddColumn<int>(
                name: "OwnedCopyStatus",
                table: "CloudDownloadOperations",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            foreach (var column in TextColumns)
            {
                migrationBuilder.AddColumn<string>(
                    name: column,
                    table: "CloudDownloadOperations",
                    type: "TEXT",
                    nullable: true);
            }

            migrationBuilder.AddColumn<long>(
                name: "OwnedCopyLength",
                table: "CloudDownloadOperations",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "OwnedCopyUpdatedAt",
                table: "CloudDownloadOperations",
                type: "TEXT",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            foreach (var column in TextColumns.Concat(["OwnedCopyStatus", "OwnedCopyLength", "OwnedCopyUpdatedAt"]))
            {
                migrationBuilder.DropColumn(name: column, table: "CloudDownloadOperations");
            }
        }
    }
}
