/*
 * Records which operation owns an owner's slot, with the first successful insert fixing it. Later
 * or concurrent calls get true only when they name that same operation.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Modules.Workflow.Artifacts;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.RenviRix.Business.Components.Artifacts;

/// <summary>Binds an owner's side-effect slot to a single operation.</summary>
public sealed class ArtifactOperationBindingService(GaltevelDbContext db) {
    public async Task<bool> BindAsync(string ownerKind, string ownerId, string slot, string operationId, CancellationToken ct = default) {
        if (new[] { ownerKind, ownerId, slot, operationId }.Any(string.IsNullOrWhiteSpace) || new[] { ownerKind, ownerId, slot, operationId }.Any(s => s.Length > 2048))
            throw new ArgumentException("A side-effect binding needs bounded owner, slot and operation identities.");
        // JSON array serialization keeps ("a","bc","x") and ("ab","c","x") distinct before
        // hashing, so each owner, id and slot triple maps to its own key.
        var id = ArtifactManifestFiles.Hash(JsonSerializer.Serialize(new[] { ownerKind, ownerId, slot }));
        var bindings = db.Set<ArtifactOperationBindingDbModel>();
        var existing = await bindings.AsNoTracking().SingleOrDefaultAsync(b => b.Id == id, ct);
        // An existing binding is never replaced; a different operation for the slot just yields
        // false.
        if (existing != null) return existing.OperationId == operationId;
        var binding = new ArtifactOperationBindingDbModel {
            Id = id, OwnerKind = ownerKind, OwnerId = ownerId, Slot = slot, OperationId = operationId
        };
        bindings.Add(binding);
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateException) {
            // Only semantically identical concurrent retries are idempotent. Another
            // operation for the same slot must conflict rather than overwrite authority.
            db.Entry(binding).State = EntityState.Detached;
            existing = await bindings.AsNoTracking().SingleOrDefaultAsync(b => b.Id == id, ct);
            // No stored row means the failure was not a racing insert of this key, so the error
            // propagates.
            if (existing == null) throw;
            return existing.OperationId == operationId;
        }
        // Detached so the shared context stops tracking the saved row.
        db.Entry(binding).State = EntityState.Detached;
        return true;
    }
}
