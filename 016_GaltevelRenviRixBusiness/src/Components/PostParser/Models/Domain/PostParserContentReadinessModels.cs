/*
 * Input records for confirming, revoking and refreshing a post's content readiness, plus the event
 * record describing a readiness decision. Each input carries a revision, an optional workflow run
 * id, an expected 64-character content fingerprint and an expected decision version, checked by
 * data-annotation validation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Domain
{
    public sealed record ConfirmPostParserContentReadinessInput
    {
        public int Revision { get; init; }
        public int? WorkflowRunId { get; init; }

        /// <summary>
        /// Min and max length of 64 mean exactly 64 characters; the empty default fails Required,
        /// so callers must supply it.
        /// </summary>
        [Required]
        [StringLength(64, MinimumLength = 64)]
        public string ExpectedContentFingerprint { get; init; } = string.Empty;

        public int ExpectedDecisionVersion { get; init; }

        /// <summary>
        /// On a list, MinLength and MaxLength count entries, so 1 to 256 ids are allowed;
        /// individual ids are not length-checked.
        /// </summary>
        [Required]
        [MinLength(1)]
        [MaxLength(256)]
        public List<string> NotRequiredBlockIds { get; init; } = [];

        /// <summary>
        /// Null passes MaxLength, so omitting Reason is valid.
        /// </summary>
        [MaxLength(1000)]
        public string? Reason { get; init; }

        public bool ContinueParsing { get; init; }
    }

    public sealed record RevokePostParserContentReadinessInput
    {
        public int Revision { get; init; }
        public int? WorkflowRunId { get; init; }

        [Required]
        [StringLength(64, MinimumLength = 64)]
        public string ExpectedContentFingerprint { get; init; } = string.Empty;

        public int ExpectedDecisionVersion { get; init; }

        [Required]
        [MaxLength(64)]
        public string DecisionId { get; init; } = string.Empty;
    }

    public sealed record RefreshPostParserContentReadinessInput
    {
        public int Revision { get; init; }
        public int? WorkflowRunId { get; init; }

        [Required]
        [StringLength(64, MinimumLength = 64)]
        public string ExpectedContentFingerprint { get; init; } = string.Empty;

        public int ExpectedDecisionVersion { get; init; }
    }

    public sealed record PostParserContentReadinessEvent
    {
        /// <summary>
        /// "N" formats the new GUID as 32 hex digits without hyphens, generated per instance unless
        /// set.
        /// </summary>
        public string Id { get; init; } = Guid.NewGuid().ToString("N");
        public int Version { get; init; }
        /// <summary>
        /// Without an explicit value every event reads as a confirm.
        /// </summary>
        public string Action { get; init; } = "confirm";
        public string? DecisionId { get; init; }
        public string ContentFingerprint { get; init; } = string.Empty;
        public int SourceRevision { get; init; }
        public int? WorkflowRunId { get; init; }
        public List<string> BlockIds { get; init; } = [];
        public string Reason { get; init; } = string.Empty;

        /// <summary>
        /// Defaults to UTC construction time; the converter writes it as ISO 8601 text.
        /// </summary>
        [JsonConverter(typeof(IsoDateTimeConverter))]
        public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    }
}
