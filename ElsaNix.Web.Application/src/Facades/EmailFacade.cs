/*
 * Adapts the email service for mail settings and per-user email accounts, turning request DTOs
 * into service arguments and the service's EmailSettings and EmailAccountState results into
 * response DTOs. Most methods await one service call and map its result through one of two ToDto
 * overloads; the test send and unsubscribe return the service value with little or no mapping.
 */
using ElsaNix.Web.Application.Dtos.Email;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Email;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades;

/// <summary>پل ورودی/خروجی تنظیم ایمیل و حساب کاربر.</summary>
public class EmailFacade : IEmailFacade {
    private readonly IEmailService _service;

    public EmailFacade(IEmailService service) => _service = service;

    public async Task<EmailSettingsDto> GetSettingsAsync(RequestScopeModel scope, CancellationToken ct = default)
        => ToDto(await _service.GetSettingsAsync(scope, ct));

    /// <summary>
    /// Only the editable settings are copied into the model; password status and last-error fields
    /// exist on the response DTO only, so values sent in them are not used. requestBaseUrl is
    /// passed on unchanged beside PublicUrl.
    /// </summary>
    public async Task<EmailSettingsDto> SaveSettingsAsync(EmailSettingsDto dto, RequestScopeModel scope,
        string requestBaseUrl, CancellationToken ct = default)
        => ToDto(await _service.SaveSettingsAsync(new EmailSettings {
            Enabled = dto.Enabled,
            SmtpHost = dto.SmtpHost,
            SmtpPort = dto.SmtpPort,
            SmtpSsl = dto.SmtpSsl,
            SmtpUserName = dto.SmtpUserName,
            FromAddress = dto.FromAddress,
            DigestHour = dto.DigestHour,
            PublicUrl = dto.PublicUrl
        }, scope, requestBaseUrl, ct));

    /// <summary>
    /// Wraps the string the service returns in the To field of the result DTO.
    /// </summary>
    public async Task<EmailTestResultDto> SendTestAsync(int userId, EmailTestRequestDto dto, RequestScopeModel scope,
        CancellationToken ct = default)
        => new() { To = await _service.SendTestAsync(userId, dto.To, scope, ct) };

    public async Task<MyEmailDto> GetMineAsync(int userId, CancellationToken ct = default)
        => ToDto(await _service.GetAccountAsync(userId, ct));

    public async Task<MyEmailDto> SendCodeAsync(int userId, EmailCodeRequestDto dto, CancellationToken ct = default)
        => ToDto(await _service.SendCodeAsync(userId, dto.Address, ct));

    public async Task<MyEmailDto> ConfirmAsync(int userId, EmailConfirmRequestDto dto, CancellationToken ct = default)
        => ToDto(await _service.ConfirmAsync(userId, dto.Code, ct));

    public async Task<MyEmailDto> SavePreferencesAsync(int userId, EmailPreferencesDto dto, CancellationToken ct = default)
        => ToDto(await _service.SavePreferencesAsync(userId, dto.DigestEnabled, dto.BackupEnabled, ct));

    public async Task<MyEmailDto> RemoveAsync(int userId, CancellationToken ct = default)
        => ToDto(await _service.RemoveAsync(userId, ct));

    /// <summary>
    /// Returns the service's boolean as is; the token and apply flag are passed through without
    /// checks here.
    /// </summary>
    public Task<bool> UnsubscribeAsync(int userId, string token, bool apply, CancellationToken ct = default)
        => _service.UnsubscribeAsync(userId, token, apply, ct);

    #region نگاشت

    /// <summary>
    /// One field pair is renamed: LastErrorUtc becomes LastErrorAtUtc. Password state leaves only
    /// as the PasswordConfigured flag.
    /// </summary>
    private static EmailSettingsDto ToDto(EmailSettings s) => new() {
        Enabled = s.Enabled,
        SmtpHost = s.SmtpHost,
        SmtpPort = s.SmtpPort,
        SmtpSsl = s.SmtpSsl,
        SmtpUserName = s.SmtpUserName,
        FromAddress = s.FromAddress,
        DigestHour = s.DigestHour,
        PublicUrl = s.PublicUrl,
        PasswordConfigured = s.PasswordConfigured,
        LastError = s.LastError,
        LastErrorAtUtc = s.LastErrorUtc
    };

    /// <summary>
    /// Maps one user's account state; CodeExpiresUtc is renamed to CodeExpiresAtUtc and the other
    /// fields keep their names.
    /// </summary>
    private static MyEmailDto ToDto(EmailAccountState s) => new() {
        Available = s.Available,
        Address = s.Address,
        PendingAddress = s.PendingAddress,
        CodeExpiresAtUtc = s.CodeExpiresUtc,
        DigestEnabled = s.DigestEnabled,
        BackupEnabled = s.BackupEnabled,
        CanGetBackup = s.CanGetBackup
    };
    #endregion
}
