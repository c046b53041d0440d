/*
 * Audit log store that adds an entry and reads entries back page by page under a filter model.
 */
using ElsaNix.Web.Domain.Entities.Audit;
using ElsaNix.Web.Domain.Models.Audit;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Domain.Repositories.Audit;

public interface IAuditLogRepository {
    void Add(AuditLog log);
    Task<PagedResult<AuditLog>> GetPagedAsync(AuditLogFilterModel filter, CancellationToken ct = default);
}
