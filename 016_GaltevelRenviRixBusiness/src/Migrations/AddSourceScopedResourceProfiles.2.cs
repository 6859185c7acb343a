using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Galtevel.RenviRix.Business.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261014094303_AddSourceScopedResourceProfiles")]
    public partial class AddSourceScopedResourceProfiles : Migration
    {
    }
}
