using ElsaNix.Web.Application.Dtos.Alerts;
using ElsaNix.Web.Domain.Alerts;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>
/// هشدارهای کاربر و تنظیم آنها؛ نوع هشدارها به AlertAccess کاربر بستگی دارد.
/// </summary>
public interface IAlertFacade
{
    Task<AlertListResponseDto> GetAsync(int userId, AlertAccess access, RequestScopeModel scope, CancellationToken ct = default);
    Task MarkSeenAsync(int userId, AlertSeenRequestDto dto, CancellationToken ct = default);
    Task<AlertSettingsDto> GetSettingsAsync(RequestScopeModel scope, CancellationToken ct = default);
    Task<AlertSettingsDto> SaveSettingsAsync(AlertSettingsDto dto, RequestScopeModel scope, CancellationToken ct = default);
}
