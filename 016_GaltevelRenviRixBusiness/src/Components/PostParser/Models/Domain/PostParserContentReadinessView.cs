/*
 * Immutable, init-only view bundling a task revision's content snapshot and fingerprint, readiness
 * status and assessment, boolean Can flags, event history and evidence equivalences.
 */
using Galtevel.Modules.PostParser.Models.Domain;
using Galtevel.Modules.PostParser.Services;

namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;

public sealed record PostParserContentReadinessView
{
    public int TaskId { get; init; }
    public int Revision { get; init; }
    public int? WorkflowRunId { get; init; }
    public string? Source { get; init; }
    public PostContent? ContentSnapshot { get; init; }
    public string? ContentFingerprint { get; init; }
    public int DecisionVersion { get; init; }

    /// <summary>
    /// Holds "unknown" whenever an object initializer leaves Status unset.
    /// </summary>
    public string Status { get; init; } = "unknown";

    public string? Basis { get; init; }
    public PostContentReadinessAssessment? Assessment { get; init; }

    public string? ActiveDecisionId { get; init; }

    public bool HasStaleDecision { get; init; }
    public bool CanConfirm { get; init; }
    public bool CanContinue { get; init; }
    public bool CanRevoke { get; init; }
    public bool CanRefresh { get; init; }
    public bool ParsedResultMayBeStale { get; init; }
    /// <summary>
    /// Starts as an empty list rather than null; record equality compares lists by reference, so
    /// two views whose lists hold equal items still differ.
    /// </summary>
    public List<PostParserContentReadinessEvent> History { get; init; } = [];

    public List<PostContentEvidenceEquivalenceProof> EvidenceEquivalences { get; init; } = [];
}
