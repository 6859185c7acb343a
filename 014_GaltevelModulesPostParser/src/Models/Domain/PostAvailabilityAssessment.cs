namespace Galtevel.Modules.PostParser.Models.Domain;

/// <summary>Whether the post's downloads still look available ("available", "expired" or "unknown"), and why.</summary>
public record PostAvailabilityAssessment
{
    public string? Status { get; init; }
    public List<string>? Evidence { get; init; }
}

/// <summary>What is known of one download link's health.</summary>
public record PostLinkHealth
{
    public string? Status { get; init; }
    public string? Evidence { get; init; }
}
