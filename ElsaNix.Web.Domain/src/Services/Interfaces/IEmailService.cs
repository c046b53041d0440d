/*
 * Email features: scoped SMTP settings and test sends, a per-user address confirmed by a code,
 * digest and backup preferences, unsubscribe by token, and two runs driven by a UTC time the
 * caller supplies. Each per-user account call returns the resulting EmailAccountState.
 */
using ElsaNix.Web.Domain.Email;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IEmailService
{
    /// <summary>فقط مدیر این فروشگاه — کلمه عبور خروجی نمی‌رود</summary>
    Task<EmailSettings> GetSettingsAsync(RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>
    /// Besides the settings and scope, this takes a nullable requestBaseUrl.
    /// </summary>
    Task<EmailSettings> SaveSettingsAsync(EmailSettings settings, RequestScopeModel scope, string? requestBaseUrl, CancellationToken ct = default);
    Task<string> SendTestAsync(int userId, string to, RequestScopeModel scope, CancellationToken ct = default);

    Task<EmailAccountState> GetAccountAsync(int userId, CancellationToken ct = default);

    Task<EmailAccountState> SendCodeAsync(int userId, string address, CancellationToken ct = default);

    Task<EmailAccountState> ConfirmAsync(int userId, string code, CancellationToken ct = default);
    Task<EmailAccountState> SavePreferencesAsync(int userId, bool digest, bool backup, CancellationToken ct = default);
    Task<EmailAccountState> RemoveAsync(int userId, CancellationToken ct = default);

    /// <summary>
    /// Takes the user id, a token and an apply flag, and reports the result as a bool.
    /// </summary>
    Task<bool> UnsubscribeAsync(int userId, string token, bool apply, CancellationToken ct = default);

    /// <summary>
    /// Access rules come from the caller as a function from EmailRecipient to
    /// Task&lt;DigestAccess&gt;. This keeps that lookup outside this service.
    /// </summary>
    Task RunDigestsAsync(DateTime nowUtc, Func<EmailRecipient, Task<DigestAccess>> access, CancellationToken ct = default);

    Task RunBackupAlertsAsync(DateTime nowUtc, CancellationToken ct = default);
}
