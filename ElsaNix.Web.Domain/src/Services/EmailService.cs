/*
 * Manages outgoing mail per seller: the seller's SMTP settings, each user's confirmed address, and
 * the scheduled backup alerts and daily digests. The seller row holds the SMTP target, the digest
 * hour, the public URL, the last sending error and the last backup alert key. Each user's
 * UserEmail row holds the confirmed address, a pending code and the two opt-in flags. A user must
 * call SendCodeAsync, then ConfirmAsync with the mailed code, before preferences can be saved.
 * Changes reach the database only when the unit of work's SaveChangesAsync runs, and that happens
 * inside each method.
 */
using ElsaNix.Web.Domain.Alerts;
using ElsaNix.Web.Domain.Email;
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Domain.Time;
using Microsoft.Extensions.Logging;

namespace ElsaNix.Web.Domain.Services;

/// <summary>
/// Sends people mail (email plan): digest, backup, personal codes, test messages.
/// 
/// Nothing here knows a password. It keeps the SMTP settings in the seller row and hands
/// a target to IEmailSender. A user's own row is read with no seller filter because
/// a user has one email across every branch they may be signed in as.
/// </summary>
public class EmailService : IEmailService
{
    /// <summary>
    /// Repositories only track changes; nothing is written until _uow.SaveChangesAsync runs, so
    /// every mutating path below ends with that call.
    /// </summary>
    private readonly IUserEmailRepository _emails;
    private readonly IUserRepository _users;
    private readonly ISellerRepository _sellers;
    private readonly IAlertService _alerts;
    private readonly ISaleReportService _saleReports;
    private readonly IDatabaseBackupService _backups;
    private readonly IEmailSender _sender;
    private readonly IUnitOfWork _uow;
    private readonly ILogger<EmailService> _logger;

    public EmailService(
        IUserEmailRepository emails,
        IUserRepository users,
        ISellerRepository sellers,
        IAlertService alerts,
        ISaleReportService saleReports,
        IDatabaseBackupService backups,
        IEmailSender sender,
        IUnitOfWork uow,
        ILogger<EmailService> logger)
    {
        _emails = emails; _users = users; _sellers = sellers;
        _alerts = alerts; _saleReports = saleReports; _backups = backups;
        _sender = sender; _uow = uow; _logger = logger;
    }

    #region Sending settings

    /// <inheritdoc />
    public async Task<EmailSettings> GetSettingsAsync(RequestScopeModel scope, CancellationToken ct = default)
    {
        var seller = await FindSellerAsync(scope, ct);
        // With no seller in scope, the caller still learns whether the sender has a password, but
        // every SMTP field stays at its default.
        return seller is null ? new EmailSettings { PasswordConfigured = _sender.PasswordConfigured } : ToSettings(seller);
    }

    /// <inheritdoc />
    public async Task<EmailSettings> SaveSettingsAsync(
        EmailSettings settings, RequestScopeModel scope, string? requestBaseUrl,
        CancellationToken ct = default)
    {
        // Validation runs before any lookup, so bad input is rejected even when the seller is
        // missing.
        var problem = EmailPlan.Validate(settings);
        if (problem != null) throw new DomainValidationException(problem);

        var seller = await FindSellerAsync(scope, ct)
            ?? throw new EntityNotFoundException("فروشنده یافت نشد");

        seller.EmailEnabled = settings.Enabled;
        // Host and user name go through Clean, so blank input is stored as null; Target then
        // treats a null host as unusable.
        seller.SmtpHost = Clean(settings.SmtpHost);
        seller.SmtpPort = settings.SmtpPort;
        seller.SmtpSsl = settings.SmtpSsl;
        seller.SmtpUserName = Clean(settings.SmtpUserName);
        seller.EmailFrom = EmailPlan.NormalizeAddress(settings.FromAddress);
        seller.EmailDigestHour = settings.DigestHour;
        // An explicit public URL wins; if it normalizes to null, the request's base URL is used
        // instead. If both are null, Unsubscribe later yields no link.
        seller.EmailPublicUrl = EmailPlan.NormalizePublicUrl(settings.PublicUrl) ?? EmailPlan.NormalizePublicUrl(requestBaseUrl);

        _sellers.Update(seller);
        await _uow.SaveChangesAsync(ct);
        return ToSettings(seller);
    }

    /// <inheritdoc />
    public async Task<string> SendTestAsync(int userId, string? to, RequestScopeModel scope, CancellationToken ct = default)
    {
        var seller = await FindSellerAsync(scope, ct)
            ?? throw new EntityNotFoundException("فروشنده یافت نشد");
        // This requires only a host and a from-address, not EmailEnabled, so an administrator can
        // test a relay before switching mail on.
        var target = Target(seller) ?? throw new DomainValidationException(
            "اول نشانی سرور SMTP و ایمیل فرستنده را ذخیره کنید");

        // Someone else's address is allowed (checking that the relay accepts a destination);
        // left empty, it goes to the sender's own registered address.
        string address;
        if (string.IsNullOrWhiteSpace(to))
        {
            var own = await _emails.GetAsync(userId, ct);
            address = own?.Address ?? throw new DomainValidationException(
                "نشانی گیرنده را بنویسید یا اول ایمیل خودتان را در «ایمیل من» ثبت کنید");
        }
        else
        {
            // A typed address must normalize; an invalid one is rejected before any connection is
            // made.
            address = EmailPlan.NormalizeAddress(to)
                      ?? throw new DomainValidationException("ایمیل گیرنده نامعتبر است");
        }

        // A failed send is stored on the seller as the last error and shown as a short message.
        // Cancellation is excluded so it propagates unrecorded.
        try
        {
            await _sender.SendAsync(target, address,
                EmailPlan.Test(seller.Name, DateTime.UtcNow), null, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await KeepErrorAsync(seller, ex, ct);
            throw new DomainValidationException("ارسال ایمیل آزمایشی ناموفق بود: " + EmailPlan.ShortError(ex));
        }

        // A successful test clears the stored error, so the settings page stops showing a stale
        // failure.
        seller.EmailLastError = null;
        seller.EmailLastErrorUtc = null;
        _sellers.Update(seller);
        await _uow.SaveChangesAsync(ct);
        return address;
    }

    #endregion

    #region The user's own email

    /// <inheritdoc />
    public async Task<EmailAccountState> GetAccountAsync(int userId, CancellationToken ct = default)
    {
        var (_, seller, isAdmin) = await LoadUserAsync(userId, ct);
        var row = await _emails.GetAsync(userId, ct);
        return State(row, seller, isAdmin);
    }

    /// <inheritdoc />
    public async Task<EmailAccountState> SendCodeAsync(int userId, string address, CancellationToken ct = default)
    {
        var (_, seller, isAdmin) = await LoadUserAsync(userId, ct);
        // Unlike SendTestAsync, codes need mail switched on as well as a usable target. A user
        // with no seller also ends up here.
        var target = seller is { EmailEnabled: true } ? Target(seller) : null;
        if (target is null) throw new DomainValidationException(
            "ایمیل در این فروشگاه روشن نیست؛ مدیر باید آن را در تنظیمات راه بیندازد");

        var clean = EmailPlan.NormalizeAddress(address)
                    ?? throw new DomainValidationException("ایمیل نامعتبر است");

        var row = await _emails.GetAsync(userId, ct);
        // Only the confirmed address is compared; asking again for the pending address is allowed,
        // subject to the resend wait.
        if (row?.Address == clean) throw new DomainValidationException("این ایمیل همین حالا برای شما ثبت شده است");

        var now = DateTime.UtcNow;
        if (row?.CodeSentAtUtc is { } sent && now - sent < EmailPlan.ResendAfter)
        {
            // Remaining wait in whole seconds, rounded up. With a 60-second ResendAfter and 12.3 s
            // elapsed, 47.7 becomes 48, so the user is never told 0.
            var wait = (int)Math.Ceiling((EmailPlan.ResendAfter - (now - sent)).TotalSeconds);
            throw new DomainValidationException($"کد تازه فرستاده شده؛ {wait} ثانیه‌ی دیگر دوباره امتحان کنید");
        }

        // The code is mailed before the row changes. If sending fails, the previous pending state
        // and its cooldown stay as they were.
        var code = EmailPlan.NewCode();
        try
        {
            // seller cannot be null here because a null seller gave a null target and threw above.
            await _sender.SendAsync(target, clean, EmailPlan.Code(seller!.Name, code), null, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Email: sending the confirmation code to user {UserId} failed", userId);
            await KeepErrorAsync(seller!, ex, ct);
            throw new DomainValidationException(
                "ارسال ایمیل ناموفق بود؛ نشانی را بررسی کنید یا به مدیر بگویید تنظیمات ایمیل را با «ایمیل آزمایشی» امتحان کند");
        }

        // A row is created only after a successful send, so a failed first attempt leaves no row
        // behind.
        if (row == null)
        {
            row = new UserEmail { UserId = userId };
            _emails.Add(row);
        }
        row.PendingAddress = clean;
        // Only a hash binding the user, the address and the code is kept. ConfirmAsync checks
        // against that hash, and a code sent for one address cannot confirm another.
        row.CodeHash = EmailPlan.HashCode(userId, clean, code);
        row.CodeExpiresUtc = now + EmailPlan.CodeLifetime;
        row.CodeSentAtUtc = now;
        // Each new code gets a fresh attempt budget.
        row.CodeAttempts = 0;

        await _uow.SaveChangesAsync(ct);
        return State(row, seller, isAdmin);
    }

    /// <inheritdoc />
    public async Task<EmailAccountState> ConfirmAsync(int userId, string code, CancellationToken ct = default)
    {
        var (_, seller, isAdmin) = await LoadUserAsync(userId, ct);
        var row = await _emails.GetAsync(userId, ct);

        // No pending address, no hash, no expiry or a past expiry all count as "nothing to
        // confirm".
        if (row?.PendingAddress == null || row.CodeHash == null
            || row.CodeExpiresUtc is not { } expires || expires < DateTime.UtcNow)
        {
            // An expired pending request is wiped so the panel stops offering it. The save still
            // runs when nothing changed.
            if (row?.PendingAddress != null) ClearPending(row);
            await _uow.SaveChangesAsync(ct);
            throw new DomainValidationException("کد معتبری در انتظار نیست؛ دوباره «ارسال کد» را بزنید");
        }

        if (!EmailPlan.CodeMatches(row.CodeHash, userId, row.PendingAddress, code))
        {
            // Each wrong code counts. With MaxCodeAttempts of 5, the fifth miss gives left = 0,
            // which clears the pending request and forces a new code.
            row.CodeAttempts++;
            var left = EmailPlan.MaxCodeAttempts - row.CodeAttempts;
            if (left <= 0) ClearPending(row);
            await _uow.SaveChangesAsync(ct);
            throw new DomainValidationException(
                left <= 0 ? "کد چند بار نادرست وارد شد؛ دوباره «ارسال کد» را بزنید" : $"کد نادرست است ({left} تلاش دیگر)");
        }

        // The pending address becomes the confirmed one. Digest is switched on, and backup alerts
        // only for administrators.
        row.Address = row.PendingAddress;
        row.ConfirmedAtUtc = DateTime.UtcNow;
        // A fresh token every time the address changes, so a link in an old message
        // cannot unsubscribe from a different address.
        row.UnsubscribeToken = EmailPlan.NewToken();
        row.DigestEnabled = true;
        row.BackupEnabled = isAdmin;
        ClearPending(row);

        await _uow.SaveChangesAsync(ct);
        _logger.LogInformation("Email: user {UserId} confirmed an email address", userId);
        return State(row, seller, isAdmin);
    }

    /// <inheritdoc />
    public async Task<EmailAccountState> SavePreferencesAsync(
        int userId, bool digest, bool backup, CancellationToken ct = default)
    {
        var (_, seller, isAdmin) = await LoadUserAsync(userId, ct);
        var row = await _emails.GetAsync(userId, ct)
                  ?? throw new DomainValidationException("اول ایمیل خود را ثبت و تأیید کنید");
        if (row.Address == null) throw new DomainValidationException("اول ایمیل خود را ثبت و تأیید کنید");

        row.DigestEnabled = digest;
        // A non-administrator can never turn backup alerts on, whatever the request says.
        row.BackupEnabled = isAdmin && backup;
        await _uow.SaveChangesAsync(ct);
        return State(row, seller, isAdmin);
    }

    /// <inheritdoc />
    public async Task<EmailAccountState> RemoveAsync(int userId, CancellationToken ct = default)
    {
        var (_, seller, isAdmin) = await LoadUserAsync(userId, ct);
        var row = await _emails.GetAsync(userId, ct);
        // The row is kept and its digest and backup flags survive, so confirming again later
        // starts from these flags. The confirm step itself then sets digest on, and backup by
        // role.
        if (row != null)
        {
            // Clearing the token makes every earlier unsubscribe link stop matching.
            row.Address = null;
            row.ConfirmedAtUtc = null;
            row.UnsubscribeToken = null;
            row.LastDigestDate = null;
            ClearPending(row);
            await _uow.SaveChangesAsync(ct);
        }
        // With no row, State reports the defaults: digest on, and backup on for administrators.
        return State(row, seller, isAdmin);
    }

    /// <inheritdoc />
    public async Task<bool> UnsubscribeAsync(int userId, string? token, bool apply, CancellationToken ct = default)
    {
        var row = await _emails.GetAsync(userId, ct);
        // A link is valid only while an address is confirmed and the token matches the current
        // one.
        if (row?.Address == null || !EmailPlan.SameTokens(row.UnsubscribeToken, token)) return false;

        // With apply false the call only reports whether the link is valid, changing nothing.
        if (apply)
        {
            row.DigestEnabled = false;
            row.BackupEnabled = false;
            await _uow.SaveChangesAsync(ct);
            _logger.LogInformation("Email: user {UserId} unsubscribed with the email link", userId);
        }
        return true;
    }

    #endregion

    #region Scheduled work

    /// <inheritdoc />
    public async Task RunBackupAlertsAsync(DateTime nowUtc, CancellationToken ct = default)
    {
        var sellers = await ActiveSellersAsync(ct);
        // Sellers with mail enabled but no host or from-address are skipped entirely.
        var active = sellers.Where(s => Target(s) != null).ToList();
        if (active.Count == 0) return;

        // The alert says the same thing about the computer whichever branch is looking
        // at it; each seller remembers whether its administrators have already been told.
        var alerts = AlertPlan.Backup(await _backups.GetStatusAsync(ct), nowUtc);
        foreach (var seller in active)
        {
            // A null result means no alert differs from the key this seller already stored, so
            // nothing new is mailed.
            var alert = EmailPlan.NewBackupAlert(alerts, seller.EmailBackupKey);
            if (alert == null) continue;
            // The key is saved before sending, so a failing relay does not resend the same alert
            // on every run.
            seller.EmailBackupKey = alert.Key;
            _sellers.Update(seller);
            await _uow.SaveChangesAsync(ct);

            var target = Target(seller)!;
            foreach (var r in await _emails.GetRecipientsAsync(seller.Id, ct))
            {
                // Recipients need both the opt-in flag and the Admin role, since a role may have
                // been removed after opting in.
                if (!r.BackupEnabled || !r.Roles.Contains("Admin")) continue;
                try
                {
                    // The unsubscribe URL, or null, goes both into the message body and to the
                    // sender call.
                    await _sender.SendAsync(target, r.Address,
                        EmailPlan.Backup(seller.Name, alert, Unsubscribe(seller, r)), Unsubscribe(seller, r), ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Email: the backup email for user {UserId} failed", r.UserId);
                    await KeepErrorAsync(seller, ex, ct);
                }
            }
        }
    }

    /// <inheritdoc />
    public async Task RunDigestsAsync(DateTime nowUtc, Func<EmailRecipient, Task<DigestAccess>> access, CancellationToken ct = default)
    {
        // The digest hour and the dates are compared in business local time, not UTC.
        var nowLocal = BusinessClock.ToLocal(nowUtc);
        foreach (var seller in (await ActiveSellersAsync(ct)).Where(s => Target(s) != null))
        {
            var target = Target(seller)!;
            foreach (var r in await _emails.GetRecipientsAsync(seller.Id, ct))
            {
                // Each person once a day, at or after the branch's hour.
                if (!r.DigestEnabled || !EmailPlan.DigestDue(nowLocal, seller.EmailDigestHour, r.LastDigestDate)) continue;
                // The day is kept before the send, so a failing relay is not retried every minute.
                await _emails.SetLastDigestAsync(r.UserId, nowLocal.Date, ct);
                try
                {
                    // What the digest shows is what the person may see now: their roles decide.
                    var allowed = await access(r);
                    var content = new DigestContent
                    {
                        ShopName = seller.Name,
                        PersonName = string.IsNullOrWhiteSpace(r.DisplayName) ? r.UserName : r.DisplayName,
                        Today = nowLocal.Date,
                        Yesterday = allowed.Sales ? await _saleReports.GetDailyAsync(nowLocal.Date.AddDays(-1), allowed.Scope, ct) : null,
                        Alerts = await _alerts.GetAsync(r.UserId, allowed.Alerts, allowed.Scope, ct),
                    };
                    await _sender.SendAsync(target, r.Address, EmailPlan.Digest(content, Unsubscribe(seller, r)), Unsubscribe(seller, r), ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(ex, "Email: the daily summary for user {UserId} failed", r.UserId);
                    await KeepErrorAsync(seller, ex, ct);
                }
            }
        }
    }

    /// <summary>Branches that have mail switched on.</summary>
    private async Task<List<Seller>> ActiveSellersAsync(CancellationToken ct)
    {
        // All sellers are loaded and filtered in memory; both the active flag and the mail switch
        // must be on.
        var all = await _sellers.GetListAsync(ct);
        return all.Where(s => s.IsActive && s.EmailEnabled).ToList();
    }

    #endregion

    #region Helpers

    /// <summary>The user, their branch and whether they are allowed to get the backup alert.</summary>
    private async Task<(User user, Seller? seller, bool isAdmin)> LoadUserAsync(int userId, CancellationToken ct)
    {
        // A missing user throws. A user without a SellerId gets a null seller, which State reports
        // as mail unavailable.
        var user = await _users.GetByIdAsync(userId, ct) ?? throw new EntityNotFoundException("کاربر یافت نشد");
        var roles = await _users.GetUserRolesAsync(userId, ct);
        var seller = user.SellerId is { } id ? await _sellers.GetByIdAsync(id, ct) : null;
        return (user, seller, roles.Contains("Admin"));
    }

    private async Task<Seller?> FindSellerAsync(RequestScopeModel scope, CancellationToken ct)
    {
        // With both SellerId and BranchId at 0 the home seller is used. For SellerId 0, BranchId 0
        // and HomeSellerId 7 it loads seller 7; a null or non-positive id yields null.
        var sellerId = scope is { SellerId: 0, BranchId: 0 } ? scope.HomeSellerId : scope.SellerId;
        return sellerId is > 0 ? await _sellers.GetByIdAsync(sellerId.Value, ct) : null;
    }

    private async Task KeepErrorAsync(Seller seller, Exception ex, CancellationToken ct)
    {
        // Failures while recording an error are only logged. The original send error still
        // surfaces, and scheduled loops keep going.
        try
        {
            seller.EmailLastError = EmailPlan.ShortError(ex);
            seller.EmailLastErrorUtc = DateTime.UtcNow;
            _sellers.Update(seller);
            await _uow.SaveChangesAsync(ct);
        }
        catch (Exception kept) when (kept is not OperationCanceledException)
        {
            _logger.LogWarning(kept, "Email: keeping the last sending error failed");
        }
    }

    /// <summary>The branch's own SMTP target, or null when it is not usable.</summary>
    private static SmtpTarget? Target(Seller s) =>
        string.IsNullOrWhiteSpace(s.SmtpHost) || string.IsNullOrWhiteSpace(s.EmailFrom)
            ? null
            : new SmtpTarget(s.SmtpHost, s.SmtpPort, s.SmtpSsl, s.SmtpUserName, s.EmailFrom, s.Name);

    /// <summary>The one-click address for a recipient of this branch's mail.</summary>
    private static string? Unsubscribe(Seller s, EmailRecipient r) =>
        s.EmailPublicUrl is { Length: > 0 } url && r.UnsubscribeToken is { Length: > 0 } token
            ? EmailPlan.UnsubscribeUrl(url, r.UserId, token)
            : null;

    /// <summary>Throws away a half-done confirmation (a wrong code five times, say).</summary>
    private static void ClearPending(UserEmail row)
    {
        // Only the half-done confirmation is dropped; the confirmed address, its token and the
        // preferences stay.
        row.PendingAddress = null;
        row.CodeHash = null;
        row.CodeExpiresUtc = null;
        row.CodeAttempts = 0;
    }

    /// <summary>
    /// Blank or whitespace text becomes null; anything else is trimmed, so "  mail  " is stored as
    /// "mail".
    /// </summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>What the account panel can show.</summary>
    private EmailAccountState State(UserEmail? row, Seller? seller, bool isAdmin) => new()
    {
        Available = seller is { EmailEnabled: true } && Target(seller) != null,
        Address = row?.Address,
        PendingAddress = row?.PendingAddress,
        CodeExpiresUtc = row?.PendingAddress != null ? row.CodeExpiresUtc : null,
        DigestEnabled = row?.DigestEnabled ?? true,
        BackupEnabled = isAdmin && (row?.BackupEnabled ?? true),
        CanGetBackup = isAdmin,
    };

    /// <summary>
    /// The password never comes from the seller row; only the sender's PasswordConfigured flag is
    /// reported.
    /// </summary>
    private EmailSettings ToSettings(Seller s) => new()
    {
        Enabled = s.EmailEnabled,
        SmtpHost = s.SmtpHost,
        SmtpPort = s.SmtpPort,
        SmtpSsl = s.SmtpSsl,
        SmtpUserName = s.SmtpUserName,
        FromAddress = s.EmailFrom,
        DigestHour = s.EmailDigestHour,
        PublicUrl = s.EmailPublicUrl,
        PasswordConfigured = _sender.PasswordConfigured,
        LastError = s.EmailLastError,
        LastErrorUtc = s.EmailLastErrorUtc,
    };

    #endregion
}
