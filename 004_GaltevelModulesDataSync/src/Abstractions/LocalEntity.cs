using System.Text.Json.Nodes;

namespace Galtevel.Modules.DataSync.Abstractions;

/// <summary>
/// One entry of a local variable, as the backend projection layer reads it.
/// </summary>
public sealed record LocalEntity(
    string LocalKey,
    string Fingerprint,
    int Position,
    JsonObject Content,
    bool Unreadable = false);
