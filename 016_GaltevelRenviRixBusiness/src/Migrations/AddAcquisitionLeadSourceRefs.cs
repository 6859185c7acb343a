using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace Galtevel.RenviRix.Business.Migrations;

[DbContext(typeof(GaltevelDbContext))]
[Migration("20261020023917_AddAcquisitionLeadSourceRefs")]
public partial class AddAcquisitionLeadSourceRefs : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "SourceRefsJson",
            table: "AcquisitionLeads",
            type: "TEXT",
            nullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "SourceRefsJson",
            table: "AcquisitionLeads");
    }
}
