using Galtevel.RenviRix.Business.Components.Dependency.Implementations.Orm;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261124124005_TrackCloudDownloadOwnedCopies")]
    public partial class TrackCloudDownloadOwnedCopies : Migration
    {
    }
}
