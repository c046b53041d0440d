/*
 * Handles platform-admin sign-in, sign-out, the current-account view and password changes over a
 * session cookie. Login passes the credentials, the code, the caller IP and the client clock to
 * AdminAccounts.SignIn. It turns bad-credential and lockout results into 401 and 423 problems, and
 * otherwise starts a session in AdminSessions and sets its cookie. Login, logout and password
 * changes are written to the audit log inherited from AdminControllerBase. A successful password
 * change ends all the admin's sessions and clears the cookie, so the caller has to sign in again.
 */
using System.Security.Claims;
using ElsaNix.Web.Common.Public;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.API.Admin.Controllers;

/// <summary>
/// Who the admin is: signing in with a password and a code, signing out,
/// the current account and changing its password.
/// </summary>
[Route("api/admin/auth")]
public sealed class AdminAuthController : AdminControllerBase
{
    private readonly AdminAccounts accounts;
    private readonly AdminSessions sessions;
    private readonly IOptionsMonitor<PlatformAdminOptions> options;

    public AdminAuthController(
        AdminAccounts accounts,
        AdminSessions sessions,
        AdminAudit audit,
        IOptionsMonitor<PlatformAdminOptions> options) : base(audit)
    {
        this.accounts = accounts;
        this.sessions = sessions;
        this.options = options;
    }

    // POST api/admin/auth/login { userName, password, code }
    [HttpPost("login"), AllowAnonymous, EnableRateLimiting("PlatformAdminLogin")]
    public IActionResult Login([FromBody] AdminLoginRequest request)
    {
        var result = accounts.SignIn(
            request.UserName, request.Password, request.Code, Ip, DateTime.UtcNow, ClientUtc(request.ClientTime));

        switch (result.Status)
        {
            case AdminSignInStatus.BadCredentials:
                // The user name is trimmed and lower-cased before auditing, so failed attempts on
                // one account line up however the name was typed; a null name stays null.
                Audit.Write(request.UserName?.Trim().ToLowerInvariant(), Ip, "login", null, false);
                return Problem(401, "نام کاربری، رمز یا کد تأیید درست نیست");
            case AdminSignInStatus.Locked:
                Audit.Write(request.UserName?.Trim().ToLowerInvariant(), Ip, "login", null, false, "locked");
                // Remaining lock time is rounded up to whole minutes and never goes below one: 90
                // seconds left gives 2, and a lock that expired in the meantime still shows 1.
                var minutes = Math.Max(1, (int)Math.Ceiling((result.LockedUntilUtc!.Value - DateTime.UtcNow).TotalMinutes));
                return Problem(423, $"به‌خاطر چند ورود ناموفق، حساب {minutes} دقیقه قفل است");
        }

        // Only BadCredentials and Locked return above, so every other status reaches here.
        var session = sessions.Start(result.Account!.UserName);
        // The __Host- prefix makes browsers accept the cookie only if it is Secure, has Path=/ and
        // has no Domain, so CookieOptions must supply those.
        Response.Cookies.Append("__Host-fa-admin", session.Token, sessions.CookieOptions());

        // Joins only the notes that apply: a backup-code login with 3 codes left and no clock skew
        // gives "backup code, 3 left", and with neither note the empty string is audited as null.
        var details = string.Join(", ", new[]
        {
            result.UsedBackupCode ? $"backup code, {result.BackupCodesLeft} left" : null,
            result.Account.ClockSkewSeconds != 0 ? $"server clock off by {result.Account.ClockSkewSeconds}s" : null,
        }.Where(d => d is not null));
        Audit.Write(session.UserName, Ip, "login", null, true, details.Length > 0 ? details : null);

        return Ok(Wrap(Me(result.Account)));
    }

    // POST api/admin/auth/logout
    [HttpPost("logout"), AllowAnonymous]
    public IActionResult Logout()
    {
        var token = Request.Cookies["__Host-fa-admin"];
        // A missing or expired token yields no session, so nothing is audited, but End and the
        // cookie delete still run.
        var session = sessions.Get(token, DateTime.UtcNow);
        if (session is not null) Audit.Write(session.UserName, Ip, "logout", null, true);

        sessions.End(token);
        Response.Cookies.Delete("__Host-fa-admin", sessions.CookieOptions());
        return Ok(Wrap(true));
    }

    // GET api/admin/auth/me
    [HttpGet("me")]
    public IActionResult Get()
    {
        // The name comes from the authenticated cookie; if that account no longer exists, the
        // client is told to sign in again.
        var account = accounts.Find(Admin!);
        return account is null ? Problem(401, "دوباره وارد شوید") : Ok(Wrap(Me(account)));
    }

    // POST api/admin/auth/password { current, code, newPassword }
    [HttpPost("password")]
    public IActionResult ChangePassword([FromBody] AdminPasswordRequest request)
    {
        try
        {
            accounts.ChangePassword(
                Admin!, request.Current, request.Code, request.NewPassword, DateTime.UtcNow, ClientUtc(request.ClientTime));
        }
        catch (AdminAccountException ex)
        {
            Record("password", ok: false);
            return Problem(400, ex.Message);
        }

        // A new password ends every session, including the one changing it.
        Record("password");
        sessions.EndAll(Admin!);
        Response.Cookies.Delete("__Host-fa-admin", sessions.CookieOptions());
        return Ok(Wrap(true));
    }

    /// <summary>
    /// The phone's clock as the server should read it. Garbage from the
    /// client can't throw.
    /// </summary>
    private static DateTime? ClientUtc(long? unixMs)
    {
        // Null, zero, negative values and anything at or above the upper bound return null before
        // the conversion is attempted.
        if (unixMs is not > 0 or >= 253402300799000L) return null;
        return DateTimeOffset.FromUnixTimeMilliseconds(unixMs.Value).UtcDateTime;
    }

    /// <summary>
    /// IdleMinutes is read from CurrentValue on each call, so a changed setting shows up here
    /// without a restart.
    /// </summary>
    private object Me(AdminAccount account) => new
    {
        UserName = account.UserName,
        LastLoginUtc = account.LastLoginUtc,
        ClockSkewSeconds = account.ClockSkewSeconds,
        BackupCodesLeft = account.BackupCodes.Count,
        IdleMinutes = options.CurrentValue.IdleMinutes,
    };
}
