/*
 * Defines the error type, request and view records, and the JSON wire helpers that
 * resource-processing jobs use to pass payloads between an owner and a worker.
 * ResourceProcessingWire serializes with fixed Newtonsoft settings and enforces a UTF-8 byte
 * budget in both directions, so Hash and ValidateInput are subject to the same limit. The worker
 * envelope is read through Deserialize and then checked for a saved worker identity.
 * RequireIdentity then compares that identity with the current node. Failures are raised as
 * ResourceProcessingException with a short code string.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Modules.Federation.Data;
using Galtevel.Modules.Federation.Identity;
using Galtevel.Modules.Federation.InProcess;
using Galtevel.Modules.Federation.Protocol;
using Newtonsoft.Json;

namespace Galtevel.Service.Components.Federation.Processing;

public sealed class ResourceProcessingException(string code, string message)
    : InvalidOperationException(message)
{
    /// <summary>
    /// Machine-readable reason used here: "EpochChanged", "BudgetExceeded", "InvalidInput" or
    /// "InvalidPayload", kept apart from the human-readable message.
    /// </summary>
    public string Code { get; } = code;
}

public sealed record ResourceProcessingStart(int ProfileId, ResourceProcessingKind Kind);

public sealed record ResourceProcessingJobView(
    string Id,
    string JobId,
    string Role,
    string? OwnerId,
    string? OwnerEpoch,
    int ResourceId,
    string Kind,
    string State,
    string Phase,
    long ProcessedCount,
    long? TotalCount,
    int Attempt,
    bool PauseRequested,
    bool CancelRequested,
    string? ErrorCode,
    string? Error,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    long Version,
    string? CurrentStepPhase = null,
    long? CurrentStepProcessedCount = null,
    long? CurrentStepTotalCount = null);

internal sealed record ResourceProcessingWorkerEnvelope(
    ResourceProcessingPrepared Prepared,
    string WorkerId,
    string WorkerEpoch)
{
    public static ResourceProcessingWorkerEnvelope Read(string json)
    {
        var value = ResourceProcessingWire.Deserialize<ResourceProcessingWorkerEnvelope>(json);
        // A missing Prepared payload or a malformed worker id or epoch is reported as EpochChanged
        // rather than InvalidPayload.
        if (value.Prepared is null ||
            !ResourceProcessingWire.IsIdentity(value.WorkerId) ||
            !ResourceProcessingWire.IsIdentity(value.WorkerEpoch))
        {
            throw new ResourceProcessingException(
                "EpochChanged",
                "This work has no saved worker identity. Start a new run.");
        }

        return value;
    }

    public void RequireIdentity(NodeIdentity identity)
    {
        // Both values must match exactly, so the same node id with a new library epoch still
        // fails.
        if (WorkerId != identity.NodeId || WorkerEpoch != identity.LibraryEpoch)
        {
            throw new ResourceProcessingException(
                "EpochChanged",
                "The worker's data directory was replaced. Start a new run with its current library.");
        }
    }
}

public static class ResourceProcessingWire
{
    /// <summary>
    /// The limit is 786,432 bytes measured in UTF-8, not in characters, so non-ASCII text reaches
    /// it sooner.
    /// </summary>
    public const int MaxJsonBytes = 768 * 1024;
    public const int MaxFiles = 100_000;
    public const int MaxArtifacts = 128;
    public const int MaxArtifactBytes = 16 * 1024 * 1024;
    public const int MaxTotalArtifactBytes = 64 * 1024 * 1024;
    public const int ArtifactChunkBytes = 128 * 1024;
    public const string ArtifactPrefix = "galtevel-processing-artifact:";
    public const string ResourceFilePrefix = "galtevel-processing-resource:";

    /// <summary>
    /// TypeNameHandling.None stops $type metadata from choosing types, and MaxDepth 64 is also set
    /// on the reader in Deserialize.
    /// </summary>
    private static readonly JsonSerializerSettings Settings = new()
    {
        TypeNameHandling = TypeNameHandling.None,
        NullValueHandling = NullValueHandling.Include,
        MaxDepth = 64
    };

    public static string Serialize(object value)
    {
        using var writer = new StringWriter(CultureInfo.InvariantCulture);
        JsonSerializer.Create(Settings).Serialize(writer, value);
        var json = writer.ToString();
        // The size is checked only after the full string is built.
        if (Encoding.UTF8.GetByteCount(json) > MaxJsonBytes)
        {
            throw new ResourceProcessingException(
                "BudgetExceeded",
                "The processing payload exceeds its bounded transfer budget.");
        }
        return json;
    }

    public static T Deserialize<T>(string json)
    {
        // A null input is rejected with the same budget error as an oversized one.
        if (json is null || Encoding.UTF8.GetByteCount(json) > MaxJsonBytes)
        {
            throw new ResourceProcessingException(
                "BudgetExceeded",
                "The processing payload exceeds its bounded transfer budget.");
        }

        using var reader = new JsonTextReader(new StringReader(json)) { MaxDepth = 64 };
        // JSON that deserializes to null, such as the literal null, becomes InvalidPayload.
        return JsonSerializer.Create(Settings).Deserialize<T>(reader)
            ?? throw new ResourceProcessingException(
                "InvalidPayload",
                "The processing payload is empty.");
    }

    /// <summary>
    /// Gives 64 lowercase hex characters, the same shape ValidateInput requires of RuleHash, and
    /// equal serialized JSON gives equal hashes.
    /// </summary>
    public static string Hash(object value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Serialize(value)))).ToLowerInvariant();

    public static void ValidateInput(ResourceProcessingInput input)
    {
        // The "N" format needs exactly 32 hex digits with no hyphens or braces.
        if (input is null ||
            !Guid.TryParseExact(input.JobId, "N", out _) ||
            input.ResourceId <= 0 ||
            input.ExpectedResourceRevision < 0 ||
            !IsIdentity(input.OwnerId) ||
            !IsIdentity(input.OwnerEpoch) ||
            input.RuleHash is not { Length: 64 } ||
            !IsHex(input.RuleHash) ||
            !Enum.IsDefined(input.Kind))
        {
            throw new ResourceProcessingException(
                "InvalidInput",
                "The processing input is invalid.");
        }

        // PlayableFiles needs PlayableFiles and no Enhancer, and any other kind needs an Enhancer
        // with a positive EnhancerId and no PlayableFiles.
        if (input.Kind == ResourceProcessingKind.PlayableFiles
            ? input.PlayableFiles is null || input.Enhancer is not null
            : input.Enhancer is null || input.PlayableFiles is not null ||
              input.Enhancer.EnhancerId <= 0)
        {
            throw new ResourceProcessingException(
                "InvalidInput",
                "The processing input is invalid.");
        }

        // Called only for its size check, and the JSON it returns is discarded.
        Serialize(input);
    }

    public static bool IsIdentity(string? value)
    {
        // Allows at most 128 characters, which are ASCII letters, digits, hyphen or underscore.
        return !string.IsNullOrWhiteSpace(value) &&
               value.Length <= MaxArtifacts &&
               value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    }

    /// <summary>
    /// Null gives false, and both upper- and lowercase hex digits pass.
    /// </summary>
    public static bool IsHex(string? value) => value?.All(char.IsAsciiHexDigit) == true;
}
