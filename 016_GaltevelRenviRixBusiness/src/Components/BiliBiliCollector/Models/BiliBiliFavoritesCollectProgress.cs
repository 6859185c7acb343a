/*
 * Holds only settable properties and no logic, so nothing here keeps DoneCount or InvalidCount
 * within TotalCount.
 */
namespace Galtevel.RenviRix.Business.Components.BiliBiliCollector.Models;

/// <summary>How far a favorites collection run has come.</summary>
public class BiliBiliFavoritesCollectProgress
{
    public string? FavoriteName { get; set; }
    public int TotalCount { get; set; }
    public int DoneCount { get; set; }
    public int InvalidCount { get; set; }
    public string? PostName { get; set; }
    public int PostPercentage { get; set; }
}
