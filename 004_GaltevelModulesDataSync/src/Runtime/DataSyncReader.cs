using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Galtevel.Modules.DataSync.Planning;
using Galtevel.Modules.DataSync.Services;

namespace Galtevel.Modules.DataSync.Runtime
{
    /// <summary>
    /// A known reader: the peer node, the grant it reads under and its
    /// display name.
    /// </summary>
    public sealed record DataSyncReader(string NodeId, string GrantId, string Name);

    /// <summary>
    /// A failed feed read, carrying the stable code and the HTTP status.
    /// </summary>
    public sealed class DataSyncFeedException : Exception
    {
        public string Code { get; }
        public int Status { get; }

        /// <summary>Whether a later retry can fix the cause itself.</summary>
        public bool Retryable { get; }

        /// <summary>Seconds the sender asked the caller to wait; null
        ///     when it did not say.</summary>
        public int? RetryAfterSeconds { get; }

        /// <summary>
        /// The code doubles as the exception message, so Message always equals Code. A caller that
        /// passes only code and status gets a failure that is not retryable and has no wait hint.
        /// </summary>
        public DataSyncFeedException(
            string code, int status, bool retryable = false, int? retryAfterSeconds = null)
            : base(code)
        {
            Code = code;
            Status = status;
            // This defaults to false, so a feed failure counts as permanent unless the thrower
            // marks it retryable.
            Retryable = retryable;
            // Null means the sender gave no wait. It does not mean zero seconds.
            RetryAfterSeconds = retryAfterSeconds;
        }
    }

    /// <summary>
    /// A typed failure reported by a peer. Carries the peer's stable
    /// <c>code</c> as a TYPED value (never free text), so a caller branches
    /// on the code, not on message prose.
    /// </summary>
    public sealed class DataSyncPeerException : Exception
    {
        public DataSyncPeerErrorCode Code { get; }

        /// <summary>Absent unless the peer said when to retry, so a caller
        /// that never expects one is unaffected.</summary>
        public int? RetryAfterSeconds { get; }
    }

    /// <summary>
    /// A failure that carries the full problem, so a caller can branch on
    /// more than the code.
    /// </summary>
    public sealed class DataSyncProblemException : Exception
    {
        /// <summary>
        /// The whole problem is kept, not just its code, so handlers can read its other fields.
        /// </summary>
        public DataSyncProblem Problem { get; }
    }

    /// <summary>A client's access-grant submission.</summary>
    public sealed record DataSyncAccessRequestInput(
        string PeerNodeId, string Address, string Code, DataSyncRequestIntent Intent);

    /// <summary>
    /// The resolved outcome of an access-grant submission.
    /// </summary>
    public sealed record DataSyncAccessRequestOutcome(
        string Outcome, string RequestId, string PeerNodeId, string PeerName, string ReadBack);

    /// <summary>
    /// A grant approval resolved with its read-back: whether the read-back
    /// was granted, and the read-back failure as a separate fact.
    /// </summary>
    public sealed record DataSyncApprovalOutcome(
        string PeerNodeId, string PeerName, DataSyncRequestIntent Intent,
        bool ReadBackGranted, string? ReadBackError);

    /// <summary>
    /// A held lease guard; disposing the lease releases it.
    /// </summary>
    public abstract class DataSyncGateLease : IDisposable
    {
        /// <summary>Whether the lease is still held.</summary>
        public abstract bool IsHeld { get; }
        /// <summary>
        /// Each lease kind supplies its own release. Disposing is the only release this type
        /// exposes.
        /// </summary>
        public abstract void Dispose();
    }

    /// <summary>
    /// The outcome of a driven refresh: ingest count, tombstones, the read
    /// actor, whether the refresh was skipped, and the published entities.
    /// </summary>
    public sealed record DataSyncRefreshResult(
        int Changed, int Tombstoned, Identity.DataSyncActorId Actor, bool Skipped,
        IReadOnlyDictionary<(string Stream, string ObjectId), DataSyncPublishedEntity> Published);

    /// <summary>
    /// One consolidated entity ready to land: its content, its hash, the
    /// count of withheld children and, when held, the reason and detail.
    /// </summary>
    public sealed record DataSyncPublishedEntity(
        JsonObject Content, string Hash, int ChildrenWithheld,
        DataSyncHeldReason? Held = null, string? HeldDetail = null);

    /// <summary>
    /// This exception carries no properties, so callers can tell it apart only by its type. Its
    /// message is always the fixed text "actorChanged".
    /// </summary>
    public sealed class DataSyncActorChangedException : Exception
    {
        public DataSyncActorChangedException() : base("actorChanged")
        {
        }
    }
}
