/*
 * Declares three groups of email operations: the seller's SMTP settings with a test send, one
 * user's own address, and unsubscribe. The user's address can have a code sent, be confirmed, have
 * its preferences saved, or be removed. Unsubscribe takes a user id and a token. Every per-user
 * method returns that user's MyEmailDto.
 */
using ElsaNix.Web.Application.Dtos.Email;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>
/// تنظیمات SMTP فروشنده + آزمایش ارسال + ایمیل کاربران + لغو اشتراک.
/// </summary>
public interface IEmailFacade
{
    // ---- SMTP settings ----
    Task<EmailSettingsDto> GetSettingsAsync(RequestScopeModel scope, CancellationToken ct = default);
    /// <summary>
    /// Unlike the read, saving also takes the base URL of the current request.
    /// </summary>
    Task<EmailSettingsDto> SaveSettingsAsync(EmailSettingsDto dto, RequestScopeModel scope, string requestBaseUrl, CancellationToken ct = default);
    Task<EmailTestResultDto> SendTestAsync(int userId, EmailTestRequestDto dto, RequestScopeModel scope, CancellationToken ct = default);

    // ---- Per-user email ----
    Task<MyEmailDto> GetMineAsync(int userId, CancellationToken ct = default);
    Task<MyEmailDto> SendCodeAsync(int userId, EmailCodeRequestDto dto, CancellationToken ct = default);
    /// <summary>
    /// Sending a code and confirming are separate calls, and confirming takes its own request DTO.
    /// </summary>
    Task<MyEmailDto> ConfirmAsync(int userId, EmailConfirmRequestDto dto, CancellationToken ct = default);
    Task<MyEmailDto> SavePreferencesAsync(int userId, EmailPreferencesDto dto, CancellationToken ct = default);
    Task<MyEmailDto> RemoveAsync(int userId, CancellationToken ct = default);

    // ---- Unsubscribe ----
    Task<bool> UnsubscribeAsync(int userId, string token, bool apply, CancellationToken ct = default);
}
