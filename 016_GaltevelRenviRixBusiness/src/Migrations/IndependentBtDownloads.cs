/*
 * Adds three columns to the schema when applied and removes the same three when rolled back; Up
 * and Down mirror each other, so any column added in Up needs a matching DropColumn in Down.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261019021032_IndependentBtDownloads")]
    public partial class IndependentBtDownloads : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the default lets rows already in DownloadResults
            // receive false when it is added; the bool is stored as INTEGER.
            migrationBuilder.AddColumn<bool>(
                name: "RequiresContentsDownload",
                table: "DownloadResults",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Both DownloadResultProcessing columns are nullable, so existing rows hold null and
            // no default is needed.
            migrationBuilder.AddColumn<string>(
                name: "BtDispatchError",
                table: "DownloadResultProcessing",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "BtDownloadId",
                table: "DownloadResultProcessing",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any values written to these columns since Up ran.
            migrationBuilder.DropColumn(
                name: "RequiresContentsDownload",
                table: "DownloadResults");

            migrationBuilder.DropColumn(
                name: "BtDispatchError",
                table: "DownloadResultProcessing");

            migrationBuilder.DropColumn(
                name: "BtDownloadId",
                table: "DownloadResultProcessing");
        }
    }
}
