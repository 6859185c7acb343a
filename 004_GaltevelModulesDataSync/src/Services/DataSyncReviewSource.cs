/*
 * An immutable record that pairs a node's name and app version with its fetch time and per-kind
 * counts.
 */
using System;
using System.Collections.Generic;
using Galtevel.Modules.DataSync.Models;

namespace Galtevel.Modules.DataSync.Services;

public sealed record DataSyncReviewSource(
    string NodeId,
    string Name,
    string AppVersion,
    DateTime FetchedAt,
    IReadOnlyList<DataSyncKindCount> Kinds
);
