using System.Net;

namespace Galtevel.Service.Components.SourceAvailability.Probes;

/// <summary>Checks whether the links it accepts still lead to their content.</summary>
public interface ISourceAvailabilityProbe
{
    bool Accepts(Uri link);

    /// <summary>AccessCode is the source's extraction code or password, when it has one.</summary>
    Task<SourceAvailabilityProbeResult> ProbeAsync(Uri link, string? accessCode, CancellationToken ct);
}

/// <summary>
/// Status: available, unavailable, unknown (the host's answer says neither) or unsupported (no
/// check is known for the link). ResolvedUrl is where the link led, when it was followed.
/// </summary>
public sealed record SourceAvailabilityProbeResult(string Status, string? Detail = null, Uri? ResolvedUrl = null)
{
    public static SourceAvailabilityProbeResult Available(string? detail = null) => new("available", detail);

    public static SourceAvailabilityProbeResult Unavailable(string detail) => new("unavailable", detail);

    public static SourceAvailabilityProbeResult Unknown(string detail) => new("unknown", detail);

    /// <summary>A success is available, 404 and 410 unavailable, any other answer unknown.</summary>
    public static SourceAvailabilityProbeResult FromResponse(HttpResponseMessage response)
    {
        var detail = $"The host answered {(int) response.StatusCode}.";
        var status = response.IsSuccessStatusCode ? "available"
            : response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone ? "unavailable" : "unknown";
        return new SourceAvailabilityProbeResult(status, detail, response.RequestMessage?.RequestUri);
    }
}
