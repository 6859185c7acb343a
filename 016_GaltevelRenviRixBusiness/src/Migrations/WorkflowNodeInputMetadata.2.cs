using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GaltevelDbContext))]
    [Migration("20261030045056_WorkflowNodeInputMetadata")]
    public partial class WorkflowNodeInputMetadata : Migration
    {
    }
}
