using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Galtevel.Modules.RemoteAccess.Components.Pairing;

/// <summary>
/// A paired device's signature of one request, sent as
/// <c>Authorization: GaltevelDevice id=DEVICE,ts=UNIX_SECONDS,sig=SIGNATURE</c>. The signature is the
/// unpadded base64url HMAC-SHA256, under the device's key, of the method, the path and query, the
/// timestamp and the body's SHA-256 in lowercase hex, one per line.
/// </summary>
public sealed record RemoteRequestSignature(string DeviceId, long Timestamp, string Signature)
{
    public const string Scheme = "GaltevelDevice";

    /// <summary>Null when the header is not of this scheme or lacks a field.</summary>
    public static RemoteRequestSignature? TryParseHeader(string header)
    {
        if (!header.StartsWith(Scheme + " ", StringComparison.Ordinal)) return null;
        var fields = header[(Scheme.Length + 1)..].Split(',', StringSplitOptions.TrimEntries)
            .Select(field => field.Split('=', 2))
            .Where(pair => pair.Length == 2)
            .ToDictionary(pair => pair[0], pair => pair[1], StringComparer.Ordinal);
        return fields.TryGetValue("id", out var id) && id.Length > 0 &&
               fields.TryGetValue("ts", out var ts) && long.TryParse(ts, out var timestamp) &&
               fields.TryGetValue("sig", out var sig) && sig.Length > 0
            ? new RemoteRequestSignature(id, timestamp, sig)
            : null;
    }

    public static string Payload(string method, string pathAndQuery, long timestamp, string bodySha256) =>
        $"{method.ToUpperInvariant()}\n{pathAndQuery}\n{timestamp}\n{bodySha256}";

    public static string Sign(string key, string payload) =>
        Base64Url.EncodeToString(HMACSHA256.HashData(Base64Url.DecodeFromChars(key), Encoding.UTF8.GetBytes(payload)));
}
