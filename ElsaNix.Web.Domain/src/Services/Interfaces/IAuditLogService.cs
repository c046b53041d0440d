/*
 * Read access to audit entries through one paged query. The query is driven by an
 * AuditLogFilterModel and returns AuditLog entities.
 */
using ElsaNix.Web.Domain.Entities.Audit;
using ElsaNix.Web.Domain.Models.Audit;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IAuditLogService
{
    Task<PagedResult<AuditLog>> GetPagedAsync(AuditLogFilterModel filter, CancellationToken ct = default);
}
