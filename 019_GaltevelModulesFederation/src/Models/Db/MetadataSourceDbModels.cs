using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Galtevel.Modules.Federation.Models.Db;

/// <summary>The metadata source's one head row: the generation its revisions belong to.</summary>
public record MetadataSourceHeadDbModel
{
    [Key]
    public int Id { get; set; }
    public string Generation { get; set; } = "";
}

/// <summary>
/// The journal: the revision at which each resource last changed (or was deleted). Triggers on
/// Resources write it, so every change, whoever makes it, gets the next revision.
/// </summary>
public record MetadataSourceChangeDbModel
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ResourceId { get; set; }
    public long Revision { get; set; }
}
