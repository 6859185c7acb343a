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
    }
}
