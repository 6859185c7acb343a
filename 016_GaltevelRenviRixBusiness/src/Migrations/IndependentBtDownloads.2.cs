#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261019021032_IndependentBtDownloads")]
    public partial class IndependentBtDownloads : Migration
    {
    }
}
