namespace Galtevel.Modules.Subscription.Abstractions.Models.Domain;

/// <summary>One new item a subscription found at its source (a Pixiv illustration, an ExHentai gallery, ...).</summary>
public sealed record SubscriptionItem
{
    public required string Source { get; init; }
    public required string Id { get; init; }
    public string? Title { get; init; }
    public string? Url { get; init; }
}
