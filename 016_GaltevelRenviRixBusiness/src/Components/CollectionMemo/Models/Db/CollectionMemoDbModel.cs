namespace Galtevel.RenviRix.Business.Components.CollectionMemo.Models.Db;

/// <summary>A memo of a collection: the target it names, where its ranges start overall, and its ranges.</summary>
public record CollectionMemoDbModel
{
    public int Id { get; set; }
    public int? CollectionId { get; set; }
    public string Name { get; set; } = null!;
    public string? GlobalStartAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>One range of a memo; Label and Note are its metadata.</summary>
public record CollectionMemoRangeDbModel
{
    public int Id { get; set; }
    public int MemoId { get; set; }
    public string Start { get; set; } = null!;
    public string? End { get; set; }
    public string? Label { get; set; }
    public string? Note { get; set; }
}
