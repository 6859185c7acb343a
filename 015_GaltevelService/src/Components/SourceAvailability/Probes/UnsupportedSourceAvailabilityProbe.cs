namespace Galtevel.Service.Components.SourceAvailability.Probes;

/// <summary>The last probe: takes every link that no other probe takes and checks nothing.</summary>
public sealed class UnsupportedSourceAvailabilityProbe : ISourceAvailabilityProbe
{
    public bool Accepts(Uri link) => true;

    public Task<SourceAvailabilityProbeResult> ProbeAsync(Uri link, string? accessCode, CancellationToken ct) =>
        Task.FromResult(new SourceAvailabilityProbeResult("unsupported", "No check is known for links of this kind."));
}
