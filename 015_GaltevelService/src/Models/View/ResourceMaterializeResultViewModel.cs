/*
 * Immutable result record for materializing a resource at a path.
 */
namespace Galtevel.Service.Models.View;

public record ResourceMaterializeResultViewModel(
    bool Materialized,
    string Path,
    int? OccupiedByResourceId,
    string? OccupiedByResourceName,
    bool Merged);
