using Galtevel.Abstractions.Components.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261021121557_AddAcquisitionPlansAndWorkflowSnapshots")]
    public partial class AddAcquisitionPlansAndWorkflowSnapshots : Migration
    {
    }
}
