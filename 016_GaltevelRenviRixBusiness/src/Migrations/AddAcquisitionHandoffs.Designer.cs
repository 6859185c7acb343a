using Galtevel.Abstractions.Components.Orm;
using Bootstrap.Components.Orm;
using Bootstrap.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    public partial class AddAcquisitionHandoffs : Migration
    {
    }
}
