using System.Text.Json;
using Galtevel.Modules.Acquisition.Abstractions.Models.Db;

namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

public static class AcquisitionTaskExtensions
{
    public static AcquisitionTask ToDomainModel(this AcquisitionTaskDbModel db)
    {
        var task = new AcquisitionTask
        {
            Id = db.Id,
            DeletedAt = db.DeletedAt.HasValue
                ? DateTime.SpecifyKind(db.DeletedAt.Value, DateTimeKind.Utc)
                : null,
            ResourceId = db.ResourceId,
            OriginResourceId = ReadOriginResourceId(db.BuilderStateJson),
            CollectionId = db.CollectionId,
            Title = db.Title,
            BuilderId = db.BuilderId,
            Phase = db.Phase,
            PlanRevision = db.PlanRevision,
            LeadKind = db.LeadKind,
            LeadValue = db.LeadValue,
            AcquisitionLeadId = db.AcquisitionLeadId,
            RecipeDefinitionId = db.RecipeDefinitionId,
            WorkflowRunId = db.WorkflowRunId,
            Status = db.Status,
            WaitReason = db.WaitReason,
            TargetDirectory = db.TargetDirectory,
            Error = db.Error,
            CreatedAt = db.CreatedAt,
            UpdatedAt = db.UpdatedAt,
            CompletedAt = db.CompletedAt,
            Purchases = DeserializePurchases(db.PurchaseRecordJson),
        };

        // DeletedAt is already Utc-kinded by the initializer, so only the other timestamps can
        // change in this pass.
        return NormalizeTimestampsToUtc(task);
    }

    /// <summary>
    /// Coerce every [DateTime] field on the task to <see cref="DateTimeKind.Utc"/>.
    /// </summary>
    public static AcquisitionTask NormalizeTimestampsToUtc(this AcquisitionTask task)
    {
        // SpecifyKind only relabels the value; the clock time stays the same, unlike the
        // shift of Local values below.
        if (task.DeletedAt.HasValue)
            task.DeletedAt = DateTime.SpecifyKind(task.DeletedAt.Value, DateTimeKind.Utc);

        // Unspecified values are stored as UTC and only relabelled; Local values are shifted: at
        // UTC+08:00, 10:00 becomes 02:00. Utc values pass through unchanged.
        task.CreatedAt = ToUtc(task.CreatedAt);
        task.UpdatedAt = ToUtc(task.UpdatedAt);
        task.CompletedAt = task.CompletedAt is { } completedAt
            ? ToUtc(completedAt)
            : null;

        task.ExecutionStartedAt = task.ExecutionStartedAt is { } executionStartedAt
            ? ToUtc(executionStartedAt)
            : null;

        task.ExecutionCompletedAt = task.ExecutionCompletedAt is { } executionCompletedAt
            ? ToUtc(executionCompletedAt)
            : null;

        task.WaitingSince = task.WaitingSince is { } waitingSince
            ? ToUtc(waitingSince)
            : null;

        return task;
    }

    private static DateTime ToUtc(DateTime value) =>
        value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
            : value.ToUniversalTime();

    private static List<PurchaseRecord> DeserializePurchases(string? json)
    {
        // A null or blank column yields an empty list, never null.
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            // Web options match camelCase names case-insensitively; a literal JSON null also
            // becomes an empty list.
            return JsonSerializer.Deserialize<List<PurchaseRecord>>(json, JsonSerializerOptions.Web) ?? [];
        }
        catch (JsonException)
        {
            // Malformed JSON yields no purchases instead of failing the whole mapping.
            return [];
        }
    }

    /// <summary>
    /// Read the origin Resource.Id out of the BuilderState JSON sidecar.
    /// Empty, blank, missing, or malformed input → null. Domain-model-only helper —
    /// the DB column itself never carries this; it’s extracted into the AcquisitionTask
    /// projection by <see cref="ToDomainModel"/>.
    /// </summary>
    public static int? ReadOriginResourceId(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Only an object root whose legacyResourceId is a number fitting Int32 yields a value;
            // "5", 5.5 or out-of-range numbers give null.
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty(
                    "legacyResourceId",
                    out var originEl) &&
                originEl.ValueKind == JsonValueKind.Number &&
                originEl.TryGetInt32(out var originId))
            {
                return originId;
            }
        }
        catch (JsonException)
        {
            // fall through
        }
        return null;
    }
}
