/*
 * Holds a profile rule kind, its JSON-encoded value, and an expected update timestamp.
 */
using Galtevel.Abstractions.Models.Domain;

namespace Galtevel.Service.Controllers;

public sealed record ResourceProfileRuleInput(ResourceProfileRuleKind Kind, string ValueJson, System.DateTime ExpectedUpdatedAt);
