using System.Buffers.Text;

namespace Galtevel.Modules.Federation.Security;

/// <summary>The text forms nodes exchange: identifiers and unpadded base64url values.</summary>
public static class NodeRequestSignature
{
    /// <summary>A node id or library epoch: 32 lowercase hexadecimal characters.</summary>
    public static bool IsIdentifier(string? value) => value is { Length: 32 } && value.All(char.IsAsciiHexDigitLower);

    /// <summary>Decodes unpadded base64url; malformed text throws FormatException.</summary>
    public static byte[] Decode(string value) => Base64Url.DecodeFromChars(value);
}
