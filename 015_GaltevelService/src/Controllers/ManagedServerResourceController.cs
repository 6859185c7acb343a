/*
 * Declares request records for managed-library operations on a remote device. Each carries the
 * library epoch the caller expects, along with the resource ids involved.
 */
using Galtevel.Modules.Federation.Security;
using Galtevel.Service.Components.Federation;
using Galtevel.Abstractions.Models.Domain.Constants;
using Microsoft.AspNetCore.Mvc;

namespace Galtevel.Service.Controllers;

public sealed record ManagedLibraryPlayRequest(
    string LibraryEpoch, int ResourceId, DataOrigin Origin, string Key,
    bool ExplicitChoice = false, string? NativeTransport = null);
public sealed record ManagedLibraryDirectoryRequest(string LibraryEpoch, int ResourceId);
/// <summary>
/// Without explicit values, a batch request has no player key and selects all files.
/// </summary>
public sealed record ManagedLibraryBatchRequest(
    string LibraryEpoch, int[] ResourceIds, string? PlayerKey = null,
    Modules.Player.Abstractions.Models.Domain.Constants.BatchPlayFileSelectionMode FileSelectionMode =
        Modules.Player.Abstractions.Models.Domain.Constants.BatchPlayFileSelectionMode.All);
