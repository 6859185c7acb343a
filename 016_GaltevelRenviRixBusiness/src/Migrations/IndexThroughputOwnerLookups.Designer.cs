using Galtevel.RenviRix.Business.Components.Configuration.Models.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    /// <inheritdoc />
    public partial class IndexThroughputOwnerLookups : Migration
    {
    }
}
