/*
 * Stores per-user alert keys: one read returns all keys for a user, one method adds a single
 * record, and one removes a set of keys in bulk.
 */
using ElsaNix.Web.Domain.Entities.Security;

namespace ElsaNix.Web.Domain.Repositories.Security;

public interface IAlertSeenRepository
{
    Task<List<string>> GetKeysAsync(int userId, CancellationToken ct = default);
    void Add(AlertSeen seen);
    Task RemoveAsync(int userId, IReadOnlyCollection<string> keys, CancellationToken ct = default);
}
