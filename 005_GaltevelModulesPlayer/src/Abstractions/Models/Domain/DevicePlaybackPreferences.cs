namespace Galtevel.Modules.Player.Abstractions.Models.Domain;

/// <summary>
/// This device's playback preferences. MethodPriority lists the local playback methods, the
/// first preferred; null stands for the default order.
/// </summary>
public sealed record DevicePlaybackPreferences
{
    public string[]? MethodPriority { get; init; }

    public static DevicePlaybackPreferences CreateDefault() => new() { MethodPriority = DefaultMethodPriority() };

    /// <summary>No method is preferred until the user orders them.</summary>
    public static string[] DefaultMethodPriority() => [];

    public void Validate() => ValidateMethodPriority(MethodPriority);

    /// <summary>Null is allowed; otherwise every method is named, and named once.</summary>
    public static void ValidateMethodPriority(string[]? order)
    {
        if (order is not null && (order.Any(string.IsNullOrWhiteSpace) || order.Distinct().Count() != order.Length))
            throw new ArgumentException("Name each playback method once.", nameof(order));
    }
}
