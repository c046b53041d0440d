/*
 * Builds a user's alert list under an AlertAccess level and a request scope, marks alert keys as
 * seen, and reads or saves scoped AlertSettings. The keys passed to MarkSeenAsync are plain
 * strings, the same type that IAlertSeenRepository stores.
 */
using ElsaNix.Web.Domain.Alerts;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IAlertService
{
    Task<List<AlertItem>> GetAsync(int userId, AlertAccess access, RequestScopeModel scope, CancellationToken ct = default);
    Task MarkSeenAsync(int userId, IReadOnlyCollection<string> keys, CancellationToken ct = default);
    Task<AlertSettings> GetSettingsAsync(RequestScopeModel scope, CancellationToken ct = default);
    Task<AlertSettings> SaveSettingsAsync(AlertSettings settings, RequestScopeModel scope, CancellationToken ct = default);
}
