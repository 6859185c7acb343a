using Galtevel.RenviRix.Business.Components.Configuration.Models.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261124085125_IndexThroughputOwnerLookups")]
    public partial class IndexThroughputOwnerLookups : Migration
    {
    }
}
