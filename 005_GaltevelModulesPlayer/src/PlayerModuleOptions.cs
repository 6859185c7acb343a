namespace Galtevel.Modules.Player;

/// <summary>Settings of the player module, given by the host in AddPlayerModule.</summary>
public class PlayerModuleOptions
{
    /// <summary>Full path of the device playback preferences file; null or blank when there is none.</summary>
    public Func<string?>? DevicePlaybackPreferencesFile { get; set; }
}
