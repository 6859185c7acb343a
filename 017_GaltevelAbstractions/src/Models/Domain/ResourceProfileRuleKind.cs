namespace Galtevel.Abstractions.Models.Domain;

/// <summary>Which settings of a resource profile a rule sets.</summary>
public enum ResourceProfileRuleKind
{
    Enhancer = 1,
    PlayableFile = 2,
    Property = 3
}
