using Galtevel.Abstractions.Models.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261001070000_AddDownloadTaskCompletedAt")]
    public partial class AddDownloadTaskCompletedAt : Migration
    {
    }
}
