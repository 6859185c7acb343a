using Galtevel.Modules.Federation.Identity;
using Galtevel.RenviRix.Business;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.Service.Components.Federation;

/// <summary>
/// What a managing device reads about this library. SummaryEditorVersion is set only for a paired
/// manager.
/// </summary>
public sealed record ManagedLibraryInfo(
    string ServerId,
    string Name,
    string LibraryEpoch,
    long ResourceCount,
    string? SummaryEditorVersion = null);

/// <summary>This library as a managing device sees it.</summary>
public sealed class ManagedLibraryService(GaltevelDbContext db, INodeIdentityProvider identities)
{
    public async Task<ManagedLibraryInfo> InfoAsync(CancellationToken ct)
    {
        var identity = await identities.GetAsync(ct);
        return new ManagedLibraryInfo(identity.NodeId, identity.Name, identity.LibraryEpoch,
            await db.Resources.LongCountAsync(ct));
    }
}

/// <summary>Who may edit this library's summaries from a managing device, and with which editor.</summary>
public static class ManagedSummaryEdits
{
    /// <summary>The summary-edit contract this server speaks; a manager must send exactly this.</summary>
    public const string ServerVersion = "1";

    /// <summary>
    /// Set to true in HttpContext.Items by the remote-access authentication once the caller is
    /// verified as a paired managing device.
    /// </summary>
    public static readonly object PairedManagerKey = new();

    public static bool IsPairedManager(HttpContext context) => context.Items[PairedManagerKey] is true;
}
