using System.Text.Json.Serialization;

namespace Galtevel.Modules.DataSync.Wire;

/// <summary>
/// The per-source rollup the sources page renders as badges — &ldquo;Unreachable&rdquo; from
/// <c>Headless</c>, &ldquo;◉ N new&rdquo; from <c>OpenDecisions</c>, &ldquo;N paused&rdquo; from
/// <c>PausedLinks</c>, "Graveyard" from <c>RestorePending</c> — plus <c>AwaitingReview</c>, the
/// number of links awaiting an operator review, surfaced as &quot;Needs review: N&quot;.
/// </summary>
public sealed record DataSyncSourceAttention(
    [property: JsonPropertyName("headless")] bool Headless,
    [property: JsonPropertyName("openDecisions")] int OpenDecisions,
    [property: JsonPropertyName("pausedLinks")] int PausedLinks,
    [property: JsonPropertyName("restorePending")] bool RestorePending,
    [property: JsonPropertyName("awaitingReview")] int AwaitingReview);
