/*
 * Applies edits to collection memos and their ranges as optimistic checks. Each call reloads the
 * memo, compares it with the values the caller last saw, and throws CollectionMemoChangedException
 * on any difference before writing. Range edits also compare the memo's global start, and range
 * updates compare all four range fields. Each change also stamps the memo's UpdatedAt and is
 * stored in one SaveChangesAsync call.
 */
using Galtevel.RenviRix.Business.Components.CollectionMemo.Models.Db;
using Galtevel.RenviRix.Business.Components.CollectionMemo.Models.Input;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.RenviRix.Business.Components.CollectionMemo;

/// <summary>The memo or range no longer holds the values the editor saw.</summary>
public sealed class CollectionMemoChangedException() : InvalidOperationException("The memo changed meanwhile.");

/// <summary>Edits of collection memos that apply only while the memo still holds the values the caller saw.</summary>
public sealed class CollectionMemoService(GaltevelDbContext db)
{
    public async Task<CollectionMemoDbModel> UpdateTarget(int id, CollectionMemoTargetInputModel input, string expectedName)
    {
        // Renaming compares only the name; the global start is not checked here.
        var memo = await Expect(id, expectedName, null, false);
        memo.Name = input.Name;
        memo.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        return memo;
    }

    public async Task<CollectionMemoRangeDbModel> CreateRange(int id, CollectionMemoRangeInputModel input, string expectedName,
        string? expectedGlobalStartAt)
    {
        var memo = await Expect(id, expectedName, expectedGlobalStartAt, true);
        var range = Apply(new CollectionMemoRangeDbModel { MemoId = memo.Id }, input);
        db.CollectionMemoRanges.Add(range);
        memo.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        return range;
    }

    public async Task<CollectionMemoRangeDbModel> UpdateRange(int id, int rangeId, CollectionMemoRangeInputModel input,
        string expectedName, CollectionMemoRangeInputModel expectedRange, string? expectedGlobalStartAt)
    {
        var memo = await Expect(id, expectedName, expectedGlobalStartAt, true);
        // The MemoId filter means a range that belongs to another memo is reported as not found
        // instead of being edited through this memo.
        var range = await db.CollectionMemoRanges.FirstOrDefaultAsync(r => r.Id == rangeId && r.MemoId == id)
                    ?? throw new KeyNotFoundException($"Memo {id} has no range {rangeId}.");
        // A difference in any of Start, End, Label or Note refuses the edit. Two nulls count as
        // equal.
        if (range.Start != expectedRange.Start || range.End != expectedRange.End ||
            range.Label != expectedRange.Label || range.Note != expectedRange.Note)
            throw new CollectionMemoChangedException();
        Apply(range, input);
        memo.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        return range;
    }

    private async Task<CollectionMemoDbModel> Expect(int id, string expectedName, string? expectedGlobalStartAt, bool checkStart)
    {
        var memo = await db.CollectionMemos.FirstOrDefaultAsync(m => m.Id == id)
                   ?? throw new KeyNotFoundException($"No memo {id}.");
        // When checkStart is false the global start is ignored. When it is true, a null expected
        // start matches only a null stored start.
        if (memo.Name != expectedName || (checkStart && memo.GlobalStartAt != expectedGlobalStartAt))
            throw new CollectionMemoChangedException();
        return memo;
    }

    /// <summary>
    /// All four fields are copied, so a null End, Label or Note in the input clears the stored
    /// value. The same instance is returned.
    /// </summary>
    private static CollectionMemoRangeDbModel Apply(CollectionMemoRangeDbModel range, CollectionMemoRangeInputModel input)
    {
        range.Start = input.Start;
        range.End = input.End;
        range.Label = input.Label;
        range.Note = input.Note;
        return range;
    }
}
