namespace Galtevel.Modules.Player.Abstractions.Models.Domain.Constants;

/// <summary>Which files of each resource a batch play takes; only every file is used so far.</summary>
public enum BatchPlayFileSelectionMode
{
    All = 0
}
