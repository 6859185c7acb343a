#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Galtevel.RenviRix.Business.Migrations
{
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261120174300_RecordAcquisitionDeletionCleanup")]
    public partial class RecordAcquisitionDeletionCleanup : Migration
    {
    }
}
