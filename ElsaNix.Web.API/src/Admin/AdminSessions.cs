using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.API.Admin;

/// <summary>A session of the admin panel. Handlers and controllers see only this shape — the implementation behind
/// it (an <see cref="AdminAuthHandler">authentication handler</see>) need not change.</summary>
public sealed record AdminSession(string Token, string UserName, DateTime CreatedUtc)
{
    /// <summary>
    /// A new session's idle clock starts when the session is created. Only Get moves it forward.
    /// </summary>
    public DateTime LastSeenUtc { get; set; } = CreatedUtc;
}

/// <summary>Login sessions of the admin panel. Kept in memory: a restart ends them and an operator logs in again —
/// no admin credential or secret is written to disk.</summary>
public sealed class AdminSessions(
    IOptionsMonitor<PlatformAdminOptions> options,
    AdminAccounts accounts)
{
    public const string CookieName = "__Host-fa-admin";

    /// <summary>
    /// Ordinal comparison, because tokens are base64url text where case matters and two tokens
    /// match only byte for byte.
    /// </summary>
    private readonly ConcurrentDictionary<string, AdminSession> _sessions = new(StringComparer.Ordinal);

    /// <summary>Starts a session and returns it; the caller puts <see cref="AdminSession.Token"/> in the cookie.
    /// The token comes from a cryptographic generator and nothing about the caller may influence what it is —
    /// that is what makes a session unguessable and immune to fixation.</summary>
    public AdminSession Start(string userName)
    {
        // 32 random bytes give 44 base64 characters with one '=' of padding. Trimmed, the token is
        // 43 characters long.
        var token = Base64Url(RandomNumberGenerator.GetBytes(32));
        var session = new AdminSession(token, userName, DateTime.UtcNow);
        _sessions[token] = session;
        return session;
    }

    public void End(string? token)
    {
        if (token is not null) _sessions.TryRemove(token, out _);
    }

    /// <summary>Ends every session of an account — after its password or role changes, so that nobody who was
    /// logged in under the old ones keeps acting under them.</summary>
    public void EndAll(string userName)
    {
        // A ConcurrentDictionary can be enumerated while entries are removed, so removing inside
        // this loop does not throw.
        foreach (var session in _sessions.Values.Where(s => s.UserName == userName))
            _sessions.TryRemove(session.Token, out _);
    }

    /// <summary>Returns the live session of a token, or null — also ends the ones that timed out or whose account was
    /// deleted, locked or changed since they were opened.</summary>
    public AdminSession? Get(string? token, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(token) || !_sessions.TryGetValue(token, out var session)) return null;

        var o = options.CurrentValue;
        // The account is read again on every request, so deleting, locking or changing it takes
        // effect on the next request.
        var account = accounts.Find(session.UserName);
        // The idle limit counts from the last use and the absolute cap counts from creation. The
        // defaults are 20 minutes and 8 hours. A credential change only ends sessions created
        // strictly before it.
        if (nowUtc - session.LastSeenUtc > TimeSpan.FromMinutes(o.IdleMinutes) ||
            nowUtc - session.CreatedUtc > TimeSpan.FromHours(o.MaxSessionHours) ||
            account is null ||
            account.CredentialsChangedUtc > session.CreatedUtc ||
            account.LockedUntilUtc is { } until && until > nowUtc)
        {
            // Removed rather than skipped, so a later change to the limits cannot bring an expired
            // session back.
            _sessions.TryRemove(token, out _);
            return null;
        }

        // Only a successful lookup extends the idle window.
        session.LastSeenUtc = nowUtc;
        return session;
    }

    /// <summary>The cookie options used by login and logout, so that the two sides cannot drift apart. <c>__Host-</c>
    /// cookies must be Secure, must not carry a Domain, and their Path must be "/". Strict: the panel is used from
    /// itself and nowhere else.</summary>
    public CookieOptions CookieOptions() => new()
    {
        HttpOnly = true,
        Secure = true,
        SameSite = SameSiteMode.Strict,
        Path = "/",
        IsEssential = true
    };

    /// <summary>
    /// Padding is dropped and '+' and '/' are replaced, so the token can go into a cookie or URL
    /// without escaping.
    /// </summary>
    private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>Resolves the session cookie of the admin panel. Having it does not make a request authorized — only
/// naming a principal does, so every action inside the panel still needs [Authorize] and is reachable only once the
/// request has gone through <see cref="PlatformAdminHost.UseGuard"/>.</summary>
public sealed class AdminAuthHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    AdminSessions sessions)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string Scheme = "PlatformAdmin";

    /// <summary>No cookie, or an unknown one → <c>NoResult</c>, which leaves the request anonymous: [Authorize]
    /// turns that into 401 for the panel itself and the login page stays reachable.</summary>
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var session = sessions.Get(Request.Cookies[AdminSessions.CookieName], DateTime.UtcNow);
        if (session is null) return Task.FromResult(AuthenticateResult.NoResult());

        var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, session.UserName)], Scheme);
        // Makes the user name available to later parts of the pipeline without reading claims.
        Context.Items["UserName"] = session.UserName;
        return Task.FromResult(AuthenticateResult.Success(
            new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme)));
    }
}
