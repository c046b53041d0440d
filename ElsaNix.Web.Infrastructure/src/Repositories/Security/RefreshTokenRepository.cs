/*
 * Finds and prunes a user's refresh tokens on top of the generic repository, and finds a single
 * token by its TokenHash column.
 */
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Security;

public class RefreshTokenRepository(ApplicationDbContext ctx): RepositoryBase<RefreshToken>(ctx), IRefreshTokenRepository
{
    /// <summary>
    /// The query is tracked, so the caller can change the token and save it. Returns null when no
    /// hash matches.
    /// </summary>
    public Task<RefreshToken?> GetByHashAsync(string tokenHash, CancellationToken ct = default)
        => DbSet.FirstOrDefaultAsync(t => t.TokenHash == tokenHash, ct);

    /// <summary>
    /// A token is active when it is not revoked and expires strictly after nowUtc. A token expiring
    /// exactly at nowUtc is excluded here and would be removed by DeleteExpiredAsync given the same
    /// instant.
    /// </summary>
    public Task<List<RefreshToken>> GetActiveByUserIdAsync(int userId, DateTime nowUtc, CancellationToken ct = default)
        => DbSet
            .Where(t => t.UserId == userId && t.RevokedUtc == null && t.ExpiresUtc > nowUtc)
            .ToListAsync(ct);

    /// <summary>
    /// Runs as a bulk delete without SaveChanges and returns the number of rows removed. Revoked
    /// tokens go only once they are expired.
    /// </summary>
    public Task<int> DeleteExpiredAsync(int userId, DateTime beforeUtc, CancellationToken ct = default)
        => DbSet
            .Where(t => t.UserId == userId && t.ExpiresUtc <= beforeUtc)
            .ExecuteDeleteAsync(ct);
}
