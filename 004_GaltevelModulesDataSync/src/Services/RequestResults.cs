/*
 * Immutable records that hold an approval's inputs and a request's outcome.
 */
using System.Collections.Generic;
using Galtevel.Modules.DataSync.Models;
using Galtevel.Modules.DataSync.Models.Domain;

namespace Galtevel.Modules.DataSync.Services;

public sealed record DataSyncApproveInput(bool ReceiveBack, IReadOnlyList<string> Kinds);

/// <summary>
/// Problem is nullable, so a result can carry a link with no problem set.
/// </summary>
public sealed record DataSyncRequestResult(DataSyncLinkView CreatedLink, bool ReadBackGranted, DataSyncProblem? Problem);
