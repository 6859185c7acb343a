/*
 * Immutable positional records carrying control actions, worker results, artifact reads and
 * receipt requests; they hold data only and compare by value.
 */
namespace Galtevel.Service.Components.Federation.Processing;

/// <summary>
/// No check ties ExpectedVersion to any current version here; any comparison falls to whoever
/// receives the record.
/// </summary>
public sealed record ResourceProcessingControl(string Action, long ExpectedVersion);

public sealed record ResourceProcessingApply(string Token, ResourceProcessingOutput Output);

public sealed record ResourceProcessingWorkerResult(ResourceProcessingJobView Job, ResourceProcessingOutput Output);

public sealed record ResourceProcessingArtifactRead(string Hash, long Offset);

public sealed record ResourceProcessingReceiptRequest(string Token);

public sealed record ResourceProcessingAbandonRequest(string Token);

public sealed record ResourceProcessingReceiptStatus(ResourceProcessingReceipt Receipt);

public sealed record ResourceProcessingWorkerControl(string Action);
