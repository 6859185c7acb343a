/*
 * Output shape of a scope profile, carrying its revision and rule count.
 */
namespace Galtevel.Service.Models.View;

public sealed record ResourceScopeView(
    int Id,
    string Name,
    ResourceSearchViewModel Search,
    string? SourceDeviceId,
    string? SourceLibraryEpoch,
    int Revision,
    int RuleCount);
