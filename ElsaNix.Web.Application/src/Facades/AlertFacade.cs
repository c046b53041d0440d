/*
 * Adapts the alert service to API shapes by passing the user, access and request scope through to
 * IAlertService. It then turns domain alert items and settings into DTOs that carry string labels
 * for type and severity. Reads also compute an unseen count and stamp the time of the check.
 * Settings are saved by copying the DTO into a domain AlertSettings and mapping whatever the
 * service returns back to a DTO. The injected service is the only state the class holds.
 */
using ElsaNix.Web.Application.Dtos.Alerts;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Alerts;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades;

public class AlertFacade : IAlertFacade
{
    private readonly IAlertService _service;
    public AlertFacade(IAlertService service) => _service = service;

    public async Task<AlertListResponseDto> GetAsync(int userId, AlertAccess access, RequestScopeModel scope, CancellationToken ct = default)
    {
        var items = await _service.GetAsync(userId, access, scope, ct);
        return new AlertListResponseDto
        {
            Items = items.Select(ToDto).ToList(),
            UnseenCount = items.Count(a => !a.Seen),
            CheckedAtUtc = DateTime.UtcNow
        };
    }

    public Task MarkSeenAsync(int userId, AlertSeenRequestDto dto, CancellationToken ct = default)
        => _service.MarkSeenAsync(userId, dto.Keys, ct);

    public async Task<AlertSettingsDto> GetSettingsAsync(RequestScopeModel scope, CancellationToken ct = default)
        => ToDto(await _service.GetSettingsAsync(scope, ct));

    public async Task<AlertSettingsDto> SaveSettingsAsync(AlertSettingsDto dto, RequestScopeModel scope, CancellationToken ct = default)
        => ToDto(await _service.SaveSettingsAsync(new AlertSettings
        {
            ChequesEnabled   = dto.ChequesEnabled,
            ChequeDays       = dto.ChequeDays,
            LowStockEnabled  = dto.LowStockEnabled,
            BackupEnabled    = dto.BackupEnabled
        }, scope, ct));

    private static AlertSettingsDto ToDto(AlertSettings s) => new()
    {
        ChequesEnabled   = s.ChequesEnabled,
        ChequeDays       = s.ChequeDays,
        LowStockEnabled  = s.LowStockEnabled,
        BackupEnabled    = s.BackupEnabled
    };

    private static AlertDto ToDto(AlertItem a) => new()
    {
        Key = a.Key,
        Type = a.Type switch
        {
            AlertType.Cheque       => "cheque",
            AlertType.LowStock     => "lowStock",
            AlertType.Subscription => "subscription",
            _                      => "backup"
        },
        Code = a.Code,
        Severity = a.Severity == AlertSeverity.Danger ? "danger" : "warning",
        Title = a.Title,
        ChequeSource = a.ChequeSource,
        ChequeId = a.ChequeId,
        DueDate = a.DueDate,
        DaysLeft = a.DaysLeft,
        Amount = a.Amount,
        PartyName = a.PartyName,
        Reference = a.Reference,
        BranchId = a.BranchId,
        BranchName = a.BranchName,
        Count = a.Count,
        Names = a.Names is null ? null : [.. a.Names],
        AtUtc = a.AtUtc,
        Seen = a.Seen
    };
}
