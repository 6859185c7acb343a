/*
 * Per-index result of placeholder creation, with optional resource id and error.
 */
namespace Galtevel.Service.Models.View;

public record ResourcePlaceholderResultViewModel(
    int Index,
    int? ResourceId,
    bool Created,
    string? Name,
    string? Error);
