namespace Galtevel.Modules.ThirdParty.ThirdParties.SoulPlus;

/// <summary>The forum's address, the login cookie, and the limits an automatic purchase keeps to.</summary>
public record SoulPlusOptions
{
    public string BaseUrl { get; set; } = "";
    public string? Cookie { get; set; }
    public int AutoBuyThreshold { get; set; }
    public int MinimumRemainingCoins { get; set; }
}
