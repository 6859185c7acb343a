/*
 * Holds the small per-task facts that the parser list, its groups and its filters need, read from
 * the database as one flat row. Mapped members come from the query, and the NotMapped members are
 * derived afterwards and decide the group, stage, attention reasons and whether the task can
 * start. Matches then applies the keyword, status and reason filters to those derived values.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;

namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;

/// <summary>
/// The small facts of one parser task that the list, its groups and its filters need, read in one
/// query without the large JSON columns; the unmapped members are derived after the read.
/// </summary>
public class ParserPageFact
{
    public int Id { get; set; }
    public int Revision { get; set; }
    public int? WorkflowRunId { get; set; }
    public WorkflowRunStatus? WorkflowStatus { get; set; }
    public string ParsingState { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public bool MatchesKeyword { get; set; }
    public bool IsPending { get; set; }
    public bool StoredError { get; set; }
    public bool MissingRunError { get; set; }
    public bool SavedComplete { get; set; }
    public bool HasLocks { get; set; }
    public bool TargetError { get; set; }
    public bool DownloadIncomplete { get; set; }
    public bool HasResources { get; set; }
    public bool AllTargetsHaveData { get; set; }
    public string? LockJson { get; set; }
    public string? ReadinessProjectionJson { get; set; }
    public string? ReadinessFingerprint { get; set; }
    public string? AvailabilityStatus { get; set; }
    public string? AvailabilityEvidenceJson { get; set; }
    public decimal? Balance { get; set; }
    public string? ContentSourceHint { get; set; }
    public string? ContentSourceUrl { get; set; }

    /// <summary>
    /// NotMapped keeps these members out of the query. They stay false or empty until set after the
    /// read.
    /// </summary>
    [NotMapped] public bool ReconciledTerminalHandler { get; set; }
    [NotMapped] public bool HasError { get; set; }
    [NotMapped] public string Group { get; set; } = "";
    [NotMapped] public List<string> AttentionReasons { get; set; } = [];
    [NotMapped] public string? Stage { get; set; }
    [NotMapped] public bool Startable { get; set; }

    /// <summary>
    /// A row matches when its keyword flag is set, its group equals the status filter or the filter
    /// is "all", and, if a reason code is given, it is in the "attention" group and lists that
    /// reason. For example, status "all" with reason X matches only attention rows that list X.
    /// </summary>
    public bool Matches(PostParserTaskFilterScope scope) =>
        MatchesKeyword && (scope.Status == "all" || Group == scope.Status) &&
        (scope.ReasonCode == null || Group == "attention" && AttentionReasons.Contains(scope.ReasonCode));
}
