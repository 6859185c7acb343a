namespace Galtevel.Modules.Federation.Contracts;

/// <summary>
/// A managed-library query the node refuses: a stable code, the HTTP status, and whether the caller
/// may retry (by default only server-side failures, 5xx, are retryable).
/// </summary>
public sealed class FederationQueryException(string code, int statusCode, string? message = null, bool? retryable = null, Exception? cause = null)
    : Exception(message ?? "The managed library could not answer this request.", cause)
{
    public string Code { get; } = code;
    public int StatusCode { get; } = statusCode;
    public bool Retryable { get; } = retryable ?? statusCode >= 500;
}
