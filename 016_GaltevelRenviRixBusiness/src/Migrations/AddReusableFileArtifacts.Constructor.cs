/*
 * Gives the partial EF Core migration class a public parameterless constructor with an empty body.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Galtevel.RenviRix.Business.Migrations
{
    /// <inheritdoc />
    public partial class AddReusableFileArtifacts : Migration
    {
        /// <summary>
        /// Adds no setup beyond the base Migration constructor.
        /// </summary>
        public AddReusableFileArtifacts()
        {
        }
    }
}
