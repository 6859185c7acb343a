namespace Galtevel.Modules.RemoteAccess.Abstractions.Models;

public sealed record ManagedServerImportView(
    bool Found,
    int Imported,
    int Skipped);
