using Galtevel.RenviRix.Business.Components.Dependency.Implementations.GaltevelDb;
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
    }
}
