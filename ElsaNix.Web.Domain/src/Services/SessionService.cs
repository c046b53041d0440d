/*
 * Ends a user's sessions by raising the user's token version. For the all-sessions scope, it also
 * marks every active refresh token as revoked at one shared timestamp. It then saves and
 * invalidates the version validator's entry for that user.
 */
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Models.Security;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

public class SessionService : ISessionService
{
    private readonly IRefreshTokenRepository _refreshTokens;
    private readonly ITokenVersionValidator _tokenVersions;
    private readonly IUnitOfWork _uow;

    public SessionService(IRefreshTokenRepository refreshTokens, ITokenVersionValidator tokenVersions,
        IUnitOfWork uow)
    {
        _refreshTokens = refreshTokens;
        _tokenVersions = tokenVersions;
        _uow = uow;
    }

    public async Task RevokeAsync(User user, SessionRevocation scope, CancellationToken ct = default)
    {
        // The version is raised for both scopes, so only the refresh-token revocation depends on
        // the scope.
        user.TokenVersion++;
        if (scope == SessionRevocation.AllSessions)
        {
            var now = DateTime.UtcNow;
            var tokens = await _refreshTokens.GetActiveByUserIdAsync(user.Id, now, ct);
            foreach (var t in tokens)
                t.RevokedUtc = now;
        }

        await _uow.SaveChangesAsync(ct);
        // This runs only after the save succeeds. If SaveChangesAsync throws, the validator is
        // left unchanged.
        _tokenVersions.Invalidate(user.Id);
    }
}
