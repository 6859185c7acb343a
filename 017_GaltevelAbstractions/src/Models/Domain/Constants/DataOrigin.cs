namespace Galtevel.Abstractions.Models.Domain.Constants;

/// <summary>Where a piece of resource data (a file, a cover, a playable item) came from.</summary>
public enum DataOrigin
{
    Manual = 1,
    Filename = 2,
    Chapter = 3,
    Downloader = 4,
    LauncherV2 = 5
}
