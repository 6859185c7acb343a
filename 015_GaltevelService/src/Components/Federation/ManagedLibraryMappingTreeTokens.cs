/*
 * Issues and reads short-lived encrypted tokens that carry one string value tied to a node
 * identity and a context. Issue wraps the value with an expiry, encrypts it with AES-GCM under a
 * per-instance key, uses the identity and context as associated data, and packs nonce, tag and
 * ciphertext into unpadded URL-safe base64. Read checks the characters, decodes the text, splits
 * the same layout, decrypts and checks the expiry. A token can only be read back by the instance
 * that issued it, and only until Dispose wipes the key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galtevel.Modules.Federation.Contracts;
using Galtevel.Modules.Federation.Identity;
using Galtevel.Modules.Federation.Security;

namespace Galtevel.Service.Components.Federation;

public sealed class ManagedLibraryMappingTreeTokens : IDisposable
{
    public const int MaximumTokenChars = 12 * 1024;
    private readonly TimeProvider _time;
    /// <summary>
    /// The key is random for each instance, so tokens from another instance or from before a
    /// restart fail to decrypt and are reported as expired.
    /// </summary>
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    public ManagedLibraryMappingTreeTokens(TimeProvider? time = null) { _time = time ?? TimeProvider.System; }
    public string Issue(NodeIdentity identity, string context, string value)
    {
        // The expiry is stored in Unix seconds, twenty minutes after issue.
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(new Payload(value, _time.GetUtcNow().AddMinutes(20).ToUnixTimeSeconds()));
        var nonce = RandomNumberGenerator.GetBytes(12); var ciphertext = new byte[plaintext.Length]; var tag = new byte[16];
        using var aes = new AesGcm(_key, 16); aes.Encrypt(nonce, plaintext, ciphertext, tag, Associated(identity, context));
        // The layout is bytes 0 to 11 for the nonce, 12 to 27 for the tag, and the rest for the
        // ciphertext; Read depends on these offsets.
        var bytes = new byte[nonce.Length + tag.Length + ciphertext.Length]; nonce.CopyTo(bytes, 0); tag.CopyTo(bytes, nonce.Length); ciphertext.CopyTo(bytes, nonce.Length + tag.Length);
        var token = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        if (token.Length > MaximumTokenChars) throw new FederationQueryException("MappingTreeMetadataTooLarge", 503, retryable: false);
        return token;
    }
    public string Read(NodeIdentity identity, string context, string token)
    {
        ValidateInput(token);
        try
        {
            var raw = NodeRequestSignature.Decode(token);
            // 29 is the 28-byte header plus at least one ciphertext byte.
            if (raw.Length < 29) throw new CryptographicException();
            var plaintext = new byte[raw.Length - 28];
            using var aes = new AesGcm(_key, 16);
            aes.Decrypt(raw.AsSpan(0, 12), raw.AsSpan(28), raw.AsSpan(12, 16), plaintext, Associated(identity, context));
            var payload = JsonSerializer.Deserialize<Payload>(plaintext) ?? throw new CryptographicException();
            // A token stops working at exactly its ExpiresAt second, not one second later.
            if (payload.ExpiresAt <= _time.GetUtcNow().ToUnixTimeSeconds()) throw new CryptographicException();
            return payload.Value;
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or JsonException)
        {
            // Tampering, a wrong identity or context, bad encoding, bad JSON and expiry all
            // surface as this same 409 error.
            throw new FederationQueryException("MappingTreeExpired", 409, "Reopen the directory tree to refresh its browsing session.", cause: exception);
        }
    }
    public static void ValidateInput(string value)
    {
        // A null value passes without error; an empty or oversized value, or one outside the
        // URL-safe base64 alphabet, is rejected.
        if (value is not null && (value.Length is 0 or > MaximumTokenChars || !value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')))
            throw new FederationQueryException("InvalidMappingTreeRequest", 422);
    }
    /// <summary>
    /// Changing the node id, the library epoch or the context between Issue and Read makes
    /// authentication fail.
    /// </summary>
    private static byte[] Associated(NodeIdentity identity, string context)
        => JsonSerializer.SerializeToUtf8Bytes(new { Purpose = "Galtevel-managed-mapping-tree-v1", identity.NodeId, identity.LibraryEpoch, Context = context });
    private sealed record Payload(string Value, long ExpiresAt);
    public void Dispose() => CryptographicOperations.ZeroMemory(_key);
}
