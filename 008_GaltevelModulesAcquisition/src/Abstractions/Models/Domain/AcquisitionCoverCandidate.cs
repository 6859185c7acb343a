/*
 * Immutable record holding one cover image candidate: its URL, a kind that defaults to "cover",
 * and a list of evidence strings.
 */
namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

public sealed record AcquisitionCoverCandidate
{
    public string Url { get; init; } = "";
    public string Kind { get; init; } = "cover";
    public List<string> Evidence { get; init; } = [];
}
