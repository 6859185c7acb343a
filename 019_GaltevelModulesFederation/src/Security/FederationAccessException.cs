namespace Galtevel.Modules.Federation.Security;

/// <summary>A refused federation or managed-library request: an error code, the HTTP status and a message.</summary>
public sealed class FederationAccessException(string errorCode, int statusCode, string message) : Exception(message)
{
    public string ErrorCode { get; } = errorCode;
    public int StatusCode { get; } = statusCode;
}
