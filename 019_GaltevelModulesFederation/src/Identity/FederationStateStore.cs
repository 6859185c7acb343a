using System.Text.Json;
using Galtevel.Modules.Federation.Security;

namespace Galtevel.Modules.Federation.Identity;

/// <summary>
/// Keeps this node's identity as JSON in the data directory, created on first use with new
/// identifiers and the machine name. An environment variable, when set, fixes the display name.
/// </summary>
public sealed class FederationStateStore(IFederationDataDirectory directory) : INodeIdentityProvider
{
    public const string DisplayNameEnvironmentVariable = "GALTEVEL_DEVICE_NAME";
    public const int MaximumNameLength = 64;
    private readonly SemaphoreSlim _lock = new(1);
    private NodeIdentity? _identity;

    private string FilePath => Path.Combine(directory.Ensure(), "node.json");

    private static string? EnvironmentName =>
        Environment.GetEnvironmentVariable(DisplayNameEnvironmentVariable)?.Trim() is { Length: > 0 } name ? name : null;

    public static bool IsDisplayNameEnvironmentControlled => EnvironmentName is not null;

    public Task<NodeIdentity> GetAsync(CancellationToken ct) => GetIdentityAsync(ct);

    public async Task<NodeIdentity> GetIdentityAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var identity = await LoadAsync(ct);
            return EnvironmentName is { } name ? identity with { Name = name } : identity;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Renames the device when the caller still sees this library epoch and the current name;
    /// otherwise refuses with 409 so the caller reloads first.
    /// </summary>
    public async Task<NodeIdentity> ChangeDisplayNameAsync(string name, string expectedName, string libraryEpoch, CancellationToken ct)
    {
        if (IsDisplayNameEnvironmentControlled)
            throw new FederationAccessException("DeviceNameEnvironmentControlled", 409, "This device's name is set by its environment.");
        var trimmed = name.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > MaximumNameLength)
            throw new FederationAccessException("InvalidDeviceName", 400, $"A device name needs 1 to {MaximumNameLength} characters.");
        await _lock.WaitAsync(ct);
        try
        {
            var identity = await LoadAsync(ct);
            if (identity.LibraryEpoch != libraryEpoch)
                throw new FederationAccessException("LibraryEpochChanged", 409, "This device's library was replaced. Refresh before renaming it.");
            if (identity.Name != expectedName)
                throw new FederationAccessException("DeviceNameChanged", 409, "This device was renamed meanwhile. Refresh before renaming it.");
            identity = identity with { Name = trimmed };
            await SaveAsync(identity, ct);
            return _identity = identity;
        }
        finally { _lock.Release(); }
    }

    private async Task<NodeIdentity> LoadAsync(CancellationToken ct)
    {
        if (_identity is not null) return _identity;
        if (File.Exists(FilePath))
        {
            await using var stream = File.OpenRead(FilePath);
            return _identity = (await JsonSerializer.DeserializeAsync<NodeIdentity>(stream, cancellationToken: ct))!;
        }

        var created = new NodeIdentity(Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"), Environment.MachineName);
        await SaveAsync(created, ct);
        return _identity = created;
    }

    /// <summary>Writes a temporary file and moves it over the old one, so a crash never leaves half a file.</summary>
    private async Task SaveAsync(NodeIdentity identity, CancellationToken ct)
    {
        var temporary = FilePath + ".tmp";
        await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(identity), ct);
        File.Move(temporary, FilePath, true);
    }
}
