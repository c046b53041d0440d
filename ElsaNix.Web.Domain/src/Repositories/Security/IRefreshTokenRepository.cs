/*
 * Refresh-token storage built on IRepositoryBase. A token is looked up by its hash, not by the raw
 * token. A user's tokens are listed against a UTC "now" that the caller supplies. Deletion is per
 * user before a UTC cutoff and returns an int.
 */
using ElsaNix.Web.Domain.Entities.Security;

namespace ElsaNix.Web.Domain.Repositories.Security;

public interface IRefreshTokenRepository : IRepositoryBase<RefreshToken>, IDisposable
{
    Task<RefreshToken> GetByHashAsync(string tokenHash, CancellationToken ct = default);
    Task<List<RefreshToken>> GetActiveByUserIdAsync(int userId, DateTime nowUtc, CancellationToken ct = default);
    Task<int> DeleteExpiredAsync(int userId, DateTime beforeUtc, CancellationToken ct = default);
}
