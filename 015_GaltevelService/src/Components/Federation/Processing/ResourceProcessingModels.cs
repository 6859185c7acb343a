/*
 * Records for a processing job: the request itself, and the request together with the token,
 * revision, catalog generation and resource JSON.
 */
using Galtevel.Abstractions.Models.Domain;

namespace Galtevel.Service.Components.Federation.Processing;

public sealed record ResourceProcessingInput(
    string JobId,
    string OwnerId,
    string OwnerEpoch,
    int ResourceId,
    long? ExpectedResourceRevision,
    string RuleHash,
    ResourceProcessingKind Kind,
    ResourceProfilePlayableFileOptions? PlayableFiles = null,
    EnhancerFullOptions? Enhancer = null);

/// <summary>
/// Input's owner, epoch, job and rule hash, plus Token, form the artifact directory key.
/// </summary>
public sealed record ResourceProcessingPrepared(ResourceProcessingInput Input, string Token, long ResourceRevision, string CatalogGeneration, string ResourceJson);
