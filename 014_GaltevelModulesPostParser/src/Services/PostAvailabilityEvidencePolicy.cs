namespace Galtevel.Modules.PostParser.Services;

/// <summary>The availability status that counts: the stated one, or "expired" when only expiry evidence is given.</summary>
public static class PostAvailabilityEvidencePolicy
{
    public static string? EffectiveStatus(string? status, IEnumerable<string>? evidence) =>
        status is null or "unknown" && evidence?.Any(e => e.Contains("expired", StringComparison.OrdinalIgnoreCase)) == true
            ? "expired"
            : status;
}
