/*
 * Turns deletions of ISoftDeletable entities into updates just before EF Core writes changes, for
 * both synchronous and asynchronous saves. Both overrides call MarkDeleted before deferring to the
 * base, so the rewritten states are what gets saved.
 */
using ElsaNix.Web.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace ElsaNix.Web.Infrastructure.Persistence;

/// <summary>
/// Intercepts DbContext.Remove on ISoftDeletable entities and flips the state to
/// Modified, setting IsDeleted=true and DeletedAtUtc=now.
/// </summary>
public class SoftDeleteInterceptor : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(
        DbContextEventData eventData,
        InterceptionResult<int> result)
    {
        MarkDeleted(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        MarkDeleted(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private static void MarkDeleted(DbContext? context)
    {
        if (context is null) return;

        // Materialized first so the loop does not enumerate the tracker while it changes entry
        // states.
        var pending = context.ChangeTracker.Entries<ISoftDeletable>()
            .Where(e => e.State == EntityState.Deleted)
            .ToList();

        foreach (var entry in pending)
        {
            // Switching to Modified cancels the DELETE. Marking the two properties as modified
            // ensures the UPDATE writes both columns. Each entry reads the clock separately.
            entry.State = EntityState.Modified;
            entry.Entity.IsDeleted = true;
            entry.Entity.DeletedAtUtc = DateTime.UtcNow;
            entry.Property(e => e.IsDeleted).IsModified = true;
            entry.Property(e => e.DeletedAtUtc).IsModified = true;
        }
    }
}
