/*
 * Stores which alert keys each user has marked as seen. Keys are read without tracking, new rows
 * are queued on the context, and removal runs as a direct bulk delete.
 */
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Security;

public class AlertSeenRepository(ApplicationDbContext context): IAlertSeenRepository
{
    /// <summary>
    /// Returns only the key strings, in no defined order. A user with no rows gets an empty list.
    /// </summary>
    public Task<List<string>> GetKeysAsync(int userId, CancellationToken ct = default)
        => context.AlertSeen
            .AsNoTracking()
            .Where(x => x.UserId == userId)
            .Select(x => x.Key)
            .ToListAsync(ct);

    public void Add(AlertSeen seen) => context.AlertSeen.Add(seen);

    /// <summary>
    /// Deletes in the database at once, without SaveChanges, unlike Add, which waits for the next
    /// save. An empty keys collection matches no rows.
    /// </summary>
    public Task RemoveAsync(int userId, IReadOnlyCollection<string> keys, CancellationToken ct = default)
        => context.AlertSeen
            .Where(x => x.UserId == userId && keys.Contains(x.Key))
            .ExecuteDeleteAsync(ct);
}
