/*
 * Handles sign-in, self-service password change, refresh-token rotation and logout, recording each
 * outcome in the audit log and persisting through a shared unit of work. Each public entry point
 * validates its input, loads the user, applies the lockout, active-user and password checks in a
 * fixed order, and ends in IssueTokenAsync. IssueTokenAsync builds a JWT and a random refresh
 * token and stores only the token's SHA-256 hash. Failures that throw save their audit rows first,
 * because nothing is persisted after the exception. Refresh tokens are looked up by the same hash,
 * so HashToken must stay deterministic for stored rows to be found.
 */
using System.Security.Cryptography;
using System.Text;
using ElsaNix.Web.Domain.Entities.Audit;
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Security;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Domain.Repositories.Audit;
using ElsaNix.Web.Domain.Services.Interfaces;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace ElsaNix.Web.Domain.Services;

/// <summary>
/// ورود/خروج، تغییر رمز و تازه‌سازی توکن.
/// </summary>
public class AuthService : IAuthService
{
    private readonly IUserRepository _users;
    private readonly IRefreshTokenRepository _refreshTokens;
    private readonly IPasswordHasherService _passwordHasher;
    private readonly IJwtService _jwtService;
    private readonly ISessionService _sessions;
    private readonly IUnitOfWork _uow;
    private readonly IAuditLogRepository _auditLogs;
    private readonly LockoutOptions _lockout;
    private readonly TokenLifetimeOptions _tokens;
    /// <summary>
    /// Shared by the unknown-user and wrong-password paths so callers cannot tell which one failed.
    /// </summary>
    private const string InvalidCredentialsMessage = "نام کاربری یا رمز عبور نادرست است";
    /// <summary>
    /// 32 random bytes encode to a 43-character base64url string with no padding.
    /// </summary>
    private const int RefreshTokenBytes = 32;

    public AuthService(
        IUserRepository users,
        IRefreshTokenRepository refreshTokens,
        IPasswordHasherService passwordHasher,
        IJwtService jwtService,
        ISessionService sessions,
        IUnitOfWork uow,
        IAuditLogRepository auditLogs,
        IOptions<LockoutOptions> lockoutOptions,
        IOptions<TokenLifetimeOptions> tokenOptions)
    {
        _users = users;
        _refreshTokens = refreshTokens;
        _passwordHasher = passwordHasher;
        _jwtService = jwtService;
        _sessions = sessions;
        _uow = uow;
        _auditLogs = auditLogs;
        // Options are read once here, so configuration changes take effect only for instances
        // created afterwards.
        _lockout = lockoutOptions.Value;
        _tokens = tokenOptions.Value;
    }

    public async Task<LoginResultModel> LoginAsync(LoginRequestModel model, CancellationToken ct = default)
    {
        // Whitespace-only input is rejected before any lookup, so it creates no audit row and
        // touches no failure counter.
        if (string.IsNullOrWhiteSpace(model.UserName) || string.IsNullOrWhiteSpace(model.Password))
            throw new DomainValidationException("نام کاربری/رمز عبور نامعتبر است");

        var user = await _users.GetByUserNameAsync(model.UserName, ct);
        if (user == null)
        {
            // Records the trimmed name that was tried and saves at once, since the throw that
            // follows ends the request.
            _auditLogs.Add(AuditEvents.UnknownUser("LoginFailed", model.UserName.Trim(), "UnknownUser"));
            await _uow.SaveChangesAsync(ct);
            throw new DomainValidationException(InvalidCredentialsMessage);
        }

        // The audit row is written and saved only when the lock is still active, then
        // EnsureNotLockedOut throws on the same condition. An expired lock passes both checks.
        if (IsLockedOut(user))
            await AuditFailedLoginAsync(user, "Locked", ct);
        // Lockout is checked before the password, so even a correct password is refused while the
        // lock lasts.
        EnsureNotLockedOut(user);

        if (!user.IsActive)
        {
            await AuditFailedLoginAsync(user, "Inactive", ct);
            throw new DomainValidationException("کاربر غیرفعال است");
        }

        var isPasswordValid = await _passwordHasher.VerifyAsync(model.Password, user.PasswordHash);
        if (!isPasswordValid)
        {
            // The audit row is only added here. RegisterFailedAttemptAsync's save commits it
            // together with the raised counter.
            _auditLogs.Add(AuditEvents.BySubject("LoginFailed", user, "WrongPassword"));
            await RegisterFailedAttemptAsync(user, ct);
            throw new DomainValidationException(InvalidCredentialsMessage);   // پیام مشترک برای user/pass (enumeration-safe)
        }

        // This row is saved by ResetFailedAttemptsAsync or, if that has nothing to change, by the
        // save inside IssueTokenAsync.
        _auditLogs.Add(AuditEvents.BySubject("Login", user));
        await ResetFailedAttemptsAsync(user, ct);
        return await IssueTokenAsync(user, ct);
    }

    /// <summary>
    /// تغییر رمز از سوی خود کاربر (تب «امنیت»)؛ موفقیت ⇒ همه‌ی نشست‌ها (بقیه‌ی دستگاه‌ها) باطل می‌شوند.
    /// </summary>
    public async Task<LoginResultModel> ChangePasswordAsync(ChangePasswordRequestModel model, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(model.CurrentPassword))
            throw new DomainValidationException("رمز عبور فعلی الزامی است");
        // Compared before the user is loaded, so a reused password is refused without any database
        // work.
        if (model.NewPassword == model.CurrentPassword)
            throw new DomainValidationException("رمز عبور جدید باید با رمز فعلی متفاوت باشد");

        var user = await _users.GetByIdAsync(model.UserId, ct)
                      ?? throw new DomainValidationException("کاربر یافت نشد");

        // The new password is checked against policy before the current password is verified, so a
        // weak new password never counts as a failed attempt.
        PasswordPolicy.Validate(model.NewPassword, user.UserName);   // قید پولیسی

        EnsureNotLockedOut(user);
        if (!user.IsActive)
            throw new DomainValidationException("کاربر غیرفعال است");

        var isPasswordValid = await _passwordHasher.VerifyAsync(model.CurrentPassword, user.PasswordHash);
        if (!isPasswordValid)
        {
            // A wrong current password counts toward lockout exactly as a failed login does.
            await RegisterFailedAttemptAsync(user, ct);
            throw new DomainValidationException("رمز عبور فعلی نادرست است");
        }

        user.PasswordHash = await _passwordHasher.HashAsync(model.NewPassword);
        user.MustChangePassword = false;
        // A successful change also clears any failure count and lock.
        user.AccessFailedCount = 0;
        user.LockoutEndUtc = null;

        // همه‌ی نشست‌های دیگر باید باطل شوند
        await _sessions.RevokeAsync(user, SessionRevocation.AllSessions, ct);

        // Runs after the revoke call, so the token is built from the user's fields, including
        // TokenVersion, as revocation left them. Its save commits the new hash and the cleared
        // counters together.
        return await IssueTokenAsync(user, ct);
    }

    /// <summary>تازه‌سازی JWT بدون پرسش مجدد رمز.</summary>
    public async Task<LoginResultModel> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
            throw new InvalidRefreshTokenException();

        var now = DateTime.UtcNow;

        var stored = await _refreshTokens.GetByHashAsync(HashToken(refreshToken), ct)
                     ?? throw new InvalidRefreshTokenException();

        var user = await _users.GetByIdAsync(stored.UserId, ct)
                   ?? throw new InvalidRefreshTokenException();

        // تشخیص استفاده‌ی مجدد: درون پنجره‌ی grace (درخواست‌های همروند) مجاز است؛
        // پس از آن همه‌ی نشست‌های کاربر باطل می‌شوند
        if (stored.RevokedUtc != null)
        {
            // A revoked token with no successor was revoked by logout, not by rotation, so it is
            // plain invalid and does not count as reuse.
            if (stored.ReplacedByTokenHash == null)
                throw new InvalidRefreshTokenException();

            // Reuse inside the grace window proceeds. For example, with 10 seconds of grace and a
            // rotation at time t, a second request at t+3 gets a fresh token, while one at t+15
            // revokes every session of the user.
            if (now - stored.RevokedUtc.Value > TimeSpan.FromSeconds(_tokens.RefreshReuseGraceSeconds))
            {
                _auditLogs.Add(AuditEvents.BySubject("RevokeSessions", user, "TokenReuse"));
                await _sessions.RevokeAsync(user, SessionRevocation.AllSessions, ct);
                throw new InvalidRefreshTokenException();
            }
        }

        // Expiry and the active flag are checked after reuse detection, so a replayed expired
        // token still triggers session revocation.
        if (stored.ExpiresUtc <= now || !user.IsActive)
            throw new InvalidRefreshTokenException();

        // توکن جدید تولید + توکن قبلی باطل می‌شود (rotation)
        var result = await IssueTokenAsync(user, ct, saveChanges: false);
        // The ??= keeps the first rotation's time and successor, so the grace window counts from
        // the first rotation and is not extended by concurrent requests.
        stored.RevokedUtc ??= now;
        stored.ReplacedByTokenHash ??= HashToken(result.RefreshToken);
        // A single save commits the new token row and this token's revocation together.
        await _uow.SaveChangesAsync(ct);
        return result;
    }

    /// <summary>خروج: refresh token نشست فعلی ابطال می‌شود.</summary>
    public async Task LogoutAsync(string refreshToken, CancellationToken ct = default)
    {
        // Logout never fails: an empty, unknown or already revoked token just returns.
        if (string.IsNullOrWhiteSpace(refreshToken))
            return;

        var stored = await _refreshTokens.GetByHashAsync(HashToken(refreshToken), ct);
        if (stored == null || stored.RevokedUtc != null)
            return;

        // Sets only the revocation time and leaves the successor empty, which RefreshAsync treats
        // as invalid rather than as reuse.
        stored.RevokedUtc = DateTime.UtcNow;
        var user = await _users.GetByIdAsync(stored.UserId, ct);
        if (user != null)
            _auditLogs.Add(AuditEvents.BySubject("Logout", user));
        await _uow.SaveChangesAsync(ct);
    }
    // ─── قفل (lockout) ───────────────────────────────────────────────────────

    /// <summary>قفل هنوز فعال است؟ (LockoutEndUtc در آینده).</summary>
    private static bool IsLockedOut(User user) => user.LockoutEndUtc is { } until && until > DateTime.UtcNow;

    /// <summary>رویداد ناموفق عمومی (قفل، غیرفعال‌بودن و …) — ثبت + ذخیره (ارور نمایشی بعد پرتاب می‌شود).</summary>
    private async Task AuditFailedLoginAsync(User user, string reason, CancellationToken ct)
    {
        _auditLogs.Add(AuditEvents.BySubject("LoginFailed", user, reason));
        await _uow.SaveChangesAsync(ct);
    }

    /// <summary>اگر قفل فعال باشد، <see cref="AccountLockedException"/> پرتاب می‌کند (قفل منقضی تأثیری ندارد).</summary>
    private static void EnsureNotLockedOut(User user)
    {
        // SpecifyKind marks the value as UTC so the exception carries a UTC-kind time whatever
        // kind the stored value has.
        if (user.LockoutEndUtc is { } until && until > DateTime.UtcNow)
            throw new AccountLockedException(DateTime.SpecifyKind(until, DateTimeKind.Utc));
    }

    /// <summary>
    /// حساب یافت شده اما رمز خطا دارد: شمارنده را +۱ و در صورت رسیدن به سقف، قفل اعمال می‌شود.
    /// تغییرات بلافاصله ذخیره می‌شوند.
    /// </summary>
    private async Task RegisterFailedAttemptAsync(User user, CancellationToken ct)
    {
        // The counter rises even when MaxFailedAttempts is zero or negative. Those values only
        // switch lockout off.
        user.AccessFailedCount++;
        if (_lockout.MaxFailedAttempts > 0 && user.AccessFailedCount >= _lockout.MaxFailedAttempts)
        {
            // With MaxFailedAttempts 5, the fifth failure locks the account for DurationMinutes
            // and resets the counter to 0, so after the lock ends the user has five more tries.
            user.LockoutEndUtc = DateTime.UtcNow.AddMinutes(_lockout.DurationMinutes);
            user.AccessFailedCount = 0;
            _auditLogs.Add(AuditEvents.BySubject("AccountLocked", user));
        }

        await _uow.SaveChangesAsync(ct);
    }

    /// <summary>ورود موفق ⇒ شمارنده مجدداً صفر؛ اگر تغییری رخ داده باشد ذخیره می‌شود.</summary>
    private async Task ResetFailedAttemptsAsync(User user, CancellationToken ct)
    {
        // Skips the save when there is nothing to clear. The caller's pending audit row is then
        // saved later by IssueTokenAsync.
        if (user.AccessFailedCount == 0 && user.LockoutEndUtc == null)
            return;

        user.AccessFailedCount = 0;
        user.LockoutEndUtc = null;
        await _uow.SaveChangesAsync(ct);
    }

    // ─── داخلی ──────────────────────────────────────────────────────────────

    /// <summary>تولید JWT + refresh token جدید (و ذخیره‌ی hash توکن در پایگاه داده).</summary>
    /// <param name="saveChanges">
    /// پیش‌فرض <c>true</c>. در مسیر refresh که تغییرات پس از آن ذخیره می‌شود،
    /// <c>false</c> ⇒ همه‌ی تغییرات یک‌جا ذخیره می‌شوند.
    /// </param>
    private async Task<LoginResultModel> IssueTokenAsync(User user, CancellationToken ct, bool saveChanges = true)
    {
        // Roles are read fresh at every issue, so role changes reach the client at its next login
        // or refresh.
        var roles = await _users.GetUserRolesAsync(user.Id, ct);
        var token = _jwtService.GenerateToken(new JwtPayloadModel
        {
            UserId = user.Id,
            UserName = user.UserName,
            SellerId = user.SellerId,
            BranchId = user.BranchId,
            MustChangePassword = user.MustChangePassword,
            TokenVersion = user.TokenVersion,
            Roles = roles
        });

        var now = DateTime.UtcNow;
        // The raw token goes back to the caller only. The database keeps just its hash.
        var refreshToken = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(RefreshTokenBytes));
        // A configured value of zero or less falls back to the default that TokenLifetimeOptions
        // itself sets.
        var refreshExpires = now.AddDays(_tokens.RefreshTokenDays > 0 ? _tokens.RefreshTokenDays : new TokenLifetimeOptions().RefreshTokenDays);

        // توکن‌های منقضی این کاربر جمع‌آوری می‌شوند
        await _refreshTokens.DeleteExpiredAsync(user.Id, now, ct);

        _refreshTokens.Add(new RefreshToken
        {
            UserId = user.Id,
            TokenHash = HashToken(refreshToken),
            CreatedUtc = now,
            ExpiresUtc = refreshExpires
        });

        // RefreshAsync passes false so the new row is saved together with the old token's
        // revocation.
        if (saveChanges)
            await _uow.SaveChangesAsync(ct);

        return new LoginResultModel
        {
            Token = token.Token,
            ExpiresAt = token.ExpiresAt,
            MustChangePassword = user.MustChangePassword,
            RefreshToken = refreshToken,
            RefreshTokenExpiresAt = refreshExpires
        };
    }

    /// <summary>هش یکطرفه‌ی توکن (ذخیره‌سازی؛ خود توکن فقط سمت کاربر می‌ماند).</summary>
    private static string HashToken(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}
