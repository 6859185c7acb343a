/*
 * An input record with a nullable scope id and an expected update timestamp.
 */
namespace Galtevel.Service.Controllers;

public sealed record ResourceScopeBindInput(int? ScopeId, System.DateTime ExpectedUpdatedAt);
