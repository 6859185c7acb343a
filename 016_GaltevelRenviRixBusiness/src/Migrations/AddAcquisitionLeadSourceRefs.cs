using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace Galtevel.RenviRix.Business.Migrations;

[DbContext(typeof(GaltevelDbContext))]
[Migration("20261020023917_AddAcquisitionLeadSourceRefs")]
public partial class AddAcquisitionLeadSourceRefs : Migration
{
}
