using Galtevel.Abstractions.Models.Domain.Constants;

namespace Galtevel.Abstractions.Models.Domain;

/// <summary>A property definition: its pool, id, type, name, the options its type keeps, and its display order.</summary>
public record Property(PropertyPool Pool, int Id, PropertyType Type, string? Name, object? Options, int Order);
