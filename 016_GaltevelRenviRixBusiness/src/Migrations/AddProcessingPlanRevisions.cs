using Microsoft.EntityFrameworkCore.Infrastructure;
using Galtevel.RenviRix.Business;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261021143657_AddProcessingPlanRevisions")]
    /// <inheritdoc />
    public partial class AddProcessingPlanRevisions : Migration
    {
    }
}
