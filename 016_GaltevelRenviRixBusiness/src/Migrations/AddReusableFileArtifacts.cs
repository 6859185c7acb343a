/*
 * Undoes the reusable-file-artifact schema change by dropping its five tables when Entity
 * Framework Core rolls this migration back.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations;

/// <inheritdoc />
public partial class AddReusableFileArtifacts : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Each DropTable removes the table with every row it holds, so a rollback loses all stored
        // artifact data.
        migrationBuilder.DropTable(
            name: "ArtifactConsumers");

        migrationBuilder.DropTable(
            name: "ArtifactLineage");

        migrationBuilder.DropTable(
            name: "ArtifactOperationBindings");

        migrationBuilder.DropTable(
            name: "ArtifactOperations");

        migrationBuilder.DropTable(
            name: "Artifacts");
    }
}
