/*
 * Checks whether a token's version still matches the user's stored state, caching that state for
 * 60 seconds under a key built from the current tenant id and the user id. A cache miss reads the
 * state from the repository and caches the result even when it is null. A token passes only for an
 * active user with an equal version. Without Invalidate, a version change can go unseen until the
 * entry expires.
 */
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Domain.Tenancy;
using Microsoft.Extensions.Caching.Memory;

namespace ElsaNix.Web.Domain.Services;

public class TokenVersionValidator : ITokenVersionValidator
{
    private static readonly TimeSpan CacheDuration = TimeSpan.FromSeconds(60);

    private readonly IUserRepository _users;
    private readonly IMemoryCache _cache;
    private readonly ITenantAccessor _tenants;

    public TokenVersionValidator(IUserRepository users, IMemoryCache cache, ITenantAccessor tenants)
    {
        _users = users;
        _cache = cache;
        _tenants = tenants;
    }

    public async Task<bool> IsCurrentAsync(int userId, int tokenVersion, CancellationToken ct = default)
    {
        string key = CacheKey(userId);
        if (!_cache.TryGetValue(key, out Models.Security.UserTokenState? state))
        {
            state = await _users.GetTokenStateAsync(userId, ct);
            _cache.Set(key, state, CacheDuration);
        }
        return state is { IsActive: true } && state.TokenVersion == tokenVersion;
    }

    public void Invalidate(int userId) => _cache.Remove(CacheKey(userId));

    private string CacheKey(int userId) => $"token-state:{_tenants.CurrentId}:{userId}";
}
