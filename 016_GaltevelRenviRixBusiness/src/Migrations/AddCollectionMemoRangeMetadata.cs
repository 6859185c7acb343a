using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261004070300_AddCollectionMemoRangeMetadata")]
    public partial class AddCollectionMemoRangeMetadata : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(name: "Label", table: "CollectionMemoRanges", type: "TEXT", nullable: true);
            migrationBuilder.AddColumn<string>(name: "Note", table: "CollectionMemoRanges", type: "TEXT", nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(name: "Label", table: "CollectionMemoRanges");
            migrationBuilder.DropColumn(name: "Note", table: "CollectionMemoRanges");
        }
    }
}
