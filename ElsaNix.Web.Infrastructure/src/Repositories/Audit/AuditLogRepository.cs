/*
 * Stages audit entries and pages through them newest first. Results are narrowed by whichever
 * filter fields are set, all combined with AND, and unset fields are skipped.
 */
using ElsaNix.Web.Domain.Entities.Audit;
using ElsaNix.Web.Domain.Models.Audit;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Repositories.Audit;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.Infrastructure.Repositories.Audit;

public class AuditLogRepository : IAuditLogRepository
{
    private readonly ApplicationDbContext ctx;
    public AuditLogRepository(ApplicationDbContext ctx) => this.ctx = ctx;

    /// <summary>
    /// Only stages the entry; it reaches the database when the unit of work saves.
    /// </summary>
    public void Add(AuditLog log) => ctx.AuditLogs.Add(log);

    public async Task<PagedResult<AuditLog>> GetPagedAsync(
        AuditLogFilterModel filter, CancellationToken ct = default)
    {
        var query = ctx.AuditLogs.AsNoTracking();

        if (filter.UserId is int userId) query = query.Where(l => l.UserId == userId);
        if (filter.Action is { } action) query = query.Where(l => l.Action == action);
        if (filter.EntityType is { } entityType) query = query.Where(l => l.EntityType == entityType);
        if (filter.EntityId is { } entityId) query = query.Where(l => l.EntityId == entityId);
        if (filter.FromUtc is { } from) query = query.Where(l => l.OccurredAtUtc >= from);
        // The range is half-open: FromUtc is included and ToUtc is excluded, so back-to-back
        // ranges never count the same entry twice.
        if (filter.ToUtc is { } to) query = query.Where(l => l.OccurredAtUtc < to);
        if (filter.Search is { } search)
            query = query.Where(l => l.UserName.Contains(search) || l.EntityLabel.Contains(search));

        // The count runs before paging, so the total covers every matching entry. Id breaks ties
        // on equal timestamps so that pages stay stable. Page is 1-based: page 3 with a page size
        // of 20 skips 40 rows.
        var total = await query.CountAsync(ct);
        var items = await query
            .OrderByDescending(l => l.OccurredAtUtc).ThenByDescending(l => l.Id)
            .Skip((filter.Page - 1) * filter.PageSize).Take(filter.PageSize)
            .ToListAsync(ct);

        return new PagedResult<AuditLog>(items, filter.Page, filter.PageSize, total);
    }
}
