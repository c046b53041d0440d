/*
 * Declares one paged query of audit-log entries, taking a query object and an optional
 * cancellation token.
 */
using ElsaNix.Web.Application.Dtos;
using ElsaNix.Web.Application.Dtos.Audit;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>لاگ فعالیت کاربران، جدیدترین اول.</summary>
public interface IAuditLogFacade
{
    Task<PagedResultDto<AuditLogResponseDto>> GetPagedAsync(AuditLogQueryDto query, CancellationToken ct = default);
}
