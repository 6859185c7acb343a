using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261015014931_AddMetadataSourceRevisionTracking")]
    public partial class AddMetadataSourceRevisionTracking : Migration
    {
        /// <summary>Each trigger gives the resource it touches the next revision in the journal.</summary>
        private static readonly (string Name, string Event, string Row)[] Triggers =
        [
            ("MetadataSourceResourceInserted", "INSERT", "NEW"),
            ("MetadataSourceResourceUpdated", "UPDATE", "NEW"),
            ("MetadataSourceResourceDeleted", "DELETE", "OLD")
        ];

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "MetadataSourceHeads",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Generation = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_MetadataSourceHeads", x => x.Id));

            migrationBuilder.CreateTable(
                name: "MetadataSourceChanges",
                columns: table => new
                {
                    ResourceId = table.Column<int>(type: "INTEGER", nullable: false),
                    Revision = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_MetadataSourceChanges", x => x.ResourceId));

            migrationBuilder.CreateIndex(
                name: "IX_MetadataSourceChanges_Revision",
                table: "MetadataSourceChanges",
                column: "Revision");

            // Resources that exist already enter the journal in id order.
            migrationBuilder.Sql("INSERT INTO \"MetadataSourceChanges\" (\"ResourceId\", \"Revision\") SELECT \"Id\", \"Id\" FROM \"Resources\";");
            foreach (var (name, kind, row) in Triggers)
                migrationBuilder.Sql($"""
                    CREATE TRIGGER "{name}" AFTER {kind} ON "Resources"
                    BEGIN
                        INSERT OR REPLACE INTO "MetadataSourceChanges" ("ResourceId", "Revision")
                        SELECT {row}."Id", IFNULL(MAX("Revision"), 0) + 1 FROM "MetadataSourceChanges";
                    END;
                    """);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            foreach (var (name, _, _) in Triggers)
                migrationBuilder.Sql($"DROP TRIGGER \"{name}\";");
            migrationBuilder.DropTable(name: "MetadataSourceChanges");
            migrationBuilder.DropTable(name: "MetadataSourceHeads");
        }
    }
}
