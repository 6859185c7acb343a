/*
 * Dashboard counts of resources, collections and media libraries, with a list giving each
 * library's id, name and resource count.
 */
namespace Galtevel.Service.Models.View;

/// <summary>Library totals for a dashboard, with the largest media libraries.</summary>
public record DashboardResourceOverviewViewModel
{
    public int TotalResourceCount { get; set; }
    public int LocalResourceCount { get; set; }
    public int PendingResourceCount { get; set; }
    public int ThisWeekAddedCount { get; set; }
    public int CollectionCount { get; set; }
    public int MediaLibraryCount { get; set; }
    /// <summary>
    /// Starts empty, so it can be enumerated without a null check unless null is assigned.
    /// </summary>
    public List<DashboardMediaLibraryViewModel> MediaLibraries { get; set; } = [];
}

public record DashboardMediaLibraryViewModel
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public int ResourceCount { get; set; }
}
