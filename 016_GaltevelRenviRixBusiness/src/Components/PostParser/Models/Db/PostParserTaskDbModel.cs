using System.ComponentModel.DataAnnotations;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain.Constants;

namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Db;

/// <summary>
/// A post link to parse. The results are kept per target as JSON; the captured content, its
/// availability and the readiness rulings are kept as JSON beside them.
/// </summary>
public record PostParserTaskDbModel
{
    [Key] public int Id { get; set; }
    public PostParserSource Source { get; set; }
    [Required] public string Link { get; set; } = "";
    public string? Title { get; set; }
    /// <summary>pending, complete, partial, awaitingAi or failed.</summary>
    [Required] public string ParsingState { get; set; } = "pending";
    public int Revision { get; set; }
    public int? WorkflowRunId { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ParsedAt { get; set; }
    public string? Error { get; set; }
    public string? Results { get; set; }
    public string? ContentSnapshotJson { get; set; }
    public string? AvailabilityJson { get; set; }
    public string? ContentReadinessJson { get; set; }
}
