using Galtevel.Abstractions.Components.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Galtevel.RenviRix.Business.Data.EntityFramework;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261025150233_AddAcquisitionTaskTombstone")]
    public partial class AddAcquisitionTaskTombstone : Migration
    {
    }
}
