namespace Galtevel.RenviRix.Models.Constants.Aos;

/// <summary>What a resource search can be sorted by.</summary>
public enum ResourceSearchSortableProperty
{
    FileCreateTime = 1,
    FileModifyTime = 2,
    Filename = 3,
    CreateTime = 4,
    PlayedAt = 5,
    LikeCount = 6,
    Rating = 7
}
