using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galtevel.Abstractions.Components.FileSystem;
using Galtevel.Infrastructures.Components.App;

namespace Galtevel.Modules.RemoteAccess.Components.Pairing;

/// <summary>A paired device: its id, name and signing key (unpadded base64url); a manager manages this library.</summary>
public sealed record PairedDevice(string Id, string Name, string Key, bool Manager = false);

public enum DeviceAuthOutcome
{
    Missing,
    UnknownDevice,
    Stale,
    InvalidSignature,
    Authenticated
}

public sealed record DeviceAuthResult(DeviceAuthOutcome Outcome, PairedDevice? Device = null);

/// <summary>
/// Checks a paired device's request signature against the devices kept in the data directory
/// (remote-access/devices.json, a JSON array of devices), read at each check so a pairing written
/// there applies at once.
/// </summary>
public sealed class RemoteDeviceAuthenticator(AppService app)
{
    /// <summary>How far a signature's timestamp may be from this machine's clock.</summary>
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(5);

    private string FilePath => AppDataStorage.RemoteAccess.GetPath(app.AppDataDirectory, "devices.json");

    private IReadOnlyList<PairedDevice> ReadDevices() => File.Exists(FilePath)
        ? JsonSerializer.Deserialize<List<PairedDevice>>(File.ReadAllText(FilePath), JsonSerializerOptions.Web) ?? []
        : [];

    public DeviceAuthResult Authenticate(RemoteRequestSignature signature, string method, string pathAndQuery, string bodySha256)
    {
        var device = ReadDevices().FirstOrDefault(d => d.Id == signature.DeviceId);
        if (device is null) return new(DeviceAuthOutcome.UnknownDevice);
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - signature.Timestamp) > MaxClockSkew.TotalSeconds)
            return new(DeviceAuthOutcome.Stale);
        var expected = RemoteRequestSignature.Sign(device.Key,
            RemoteRequestSignature.Payload(method, pathAndQuery, signature.Timestamp, bodySha256));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(signature.Signature))
            ? new(DeviceAuthOutcome.Authenticated, device)
            : new(DeviceAuthOutcome.InvalidSignature);
    }
}
