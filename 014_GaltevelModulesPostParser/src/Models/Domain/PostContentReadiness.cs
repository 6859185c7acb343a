/*
 * Immutable records describe a reader's evidence about a post, split into per-block slots, and an
 * assessment of that content holding block decisions. Unset strings default to empty and lists to
 * fresh empty lists.
 */
using System.Collections.Generic;

namespace Galtevel.Modules.PostParser.Models.Domain;

public sealed record PostContentReaderEvidence
{
    public string Version { get; init; } = "post-content-slots-v1";
    public string ReaderId { get; init; } = "";
    public string SourceIdentity { get; init; } = "";
    public string ContentFingerprint { get; init; } = "";
    public string OutsideSlotsDigest { get; init; } = "";
    /// <summary>
    /// Record equality compares this list by reference, so two evidences with equal slots but
    /// separate lists are not equal.
    /// </summary>
    public List<PostContentEvidenceSlot> Slots { get; init; } = new();
}

public sealed record PostContentEvidenceSlot
{
    public string BlockId { get; init; } = "";
    public string OwnerId { get; init; } = "";
    public string Floor { get; init; } = "";
    public string CanonicalTargetId { get; init; } = "";
    /// <summary>
    /// Purchase target, price and currency are optional and stay null when unset.
    /// </summary>
    public string? PurchaseTargetId { get; init; }
    public bool IsReadable { get; init; }
    public decimal? Price { get; init; }
    public string? CurrencyCode { get; init; }
    public string MetadataDigest { get; init; } = "";
    public string ContentDigest { get; init; } = "";
}

public sealed record PostContentReadinessAssessment
{
    public string Fingerprint { get; init; } = "";
    public string PolicyVersion { get; init; } = "";
    public string Basis { get; init; } = "analysis";
    public List<PostContentBlockDecision> Decisions { get; init; } = new();
}
