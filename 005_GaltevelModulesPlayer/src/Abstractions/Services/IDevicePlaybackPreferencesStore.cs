/*
 * Contract for the device preferences store: read or write the whole preferences, or set only the
 * method priority order, which may be null.
 */
using Galtevel.Modules.Player.Abstractions.Models.Domain;

namespace Galtevel.Modules.Player.Abstractions.Services;

/// <summary>This device's playback preferences, kept in a file.</summary>
public interface IDevicePlaybackPreferencesStore
{
    Task<DevicePlaybackPreferences> ReadAsync(CancellationToken ct = default);
    Task WriteAsync(DevicePlaybackPreferences preferences, CancellationToken ct = default);
    Task SetMethodPriorityAsync(string[]? order, CancellationToken ct = default);
}
