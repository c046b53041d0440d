using ElsaNix.Web.Domain.Entities.Audit;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Audit;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Repositories.Audit;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

/// <summary>
/// Validates the viewer's filter, then pages <see cref="IAuditLogRepository"/>. Malformed input is
/// the caller's mistake and must not reach the query — neither because a bad action or kind would
/// quietly match nothing, nor because an unbounded search string is a cheap way to burn the database.
/// </summary>
public class AuditLogService : IAuditLogService
{
    /// <summary>Page size when the request doesn't say otherwise.</summary>
    public const int DefaultPageSize = 50;

    /// <summary>Upper bound on a request's page size; anything larger is clamped, never an error.</summary>
    public const int MaxPageSize = 200;

    /// <summary>Longest search string accepted — past this it's a query, not a search.</summary>
    public const int MaxSearchLength = 100;

    private readonly IAuditLogRepository _logs;

    /// <summary>Captures the read repository — the only one this service uses.</summary>
    public AuditLogService(IAuditLogRepository logs)
    {
        _logs = logs;
    }

    /// <inheritdoc />
    public Task<PagedResult<AuditLog>> GetPagedAsync(AuditLogFilterModel filter, CancellationToken ct = default)
    {
        // Cleaned before the length check, so surrounding whitespace doesn't count: "  abc  " is
        // measured as 3.
        filter.Search = Clean(filter.Search);
        if (filter.Search != null && filter.Search.Length > MaxSearchLength)
        {
            throw new DomainValidationException($"عبارت جستجو حداکثر {MaxSearchLength} کاراکتر است");
        }

        filter.Action = Clean(filter.Action);
        if (filter.Action != null)
            // Matched against the known set, not written back as typed: an action's case is ours
            // to normalize.
        {
            // The known spelling replaces the typed one, so the repository always receives an
            // action exactly as listed in AuditActions.All.
            filter.Action = AuditActions.All
                                .FirstOrDefault(a => string.Equals(a, filter.Action, StringComparison.OrdinalIgnoreCase)) ??
                            throw new DomainValidationException("نوع فعالیت نامعتبر است");
        }

        filter.EntityType = Clean(filter.EntityType);
        if (filter.EntityType != null &&
            filter.EntityType.Length > AuditLog.EntityTypeMaxLength)
        {
            throw new DomainValidationException("نوع موضوع نامعتبر است");
        }

        filter.EntityId = Clean(filter.EntityId);
        if (filter.EntityId != null &&
            filter.EntityId.Length > AuditLog.EntityIdMaxLength)
        {
            throw new DomainValidationException("شناسه\u200Cی موضوع نامعتبر است");
        }

        // Inverted bounds can never match and are always a mistake — tell the viewer instead of
        // returning an empty page that looks like "no activity".
        if (filter.FromUtc is { } dateFrom && filter.ToUtc is { } dateTo && dateFrom >= dateTo)
        {
            // Equal bounds are rejected too, since the check is >=.
            throw new DomainValidationException("تاریخ شروع باید قبل از تاریخ پایان باشد");
        }

        // Zero or negative pages become page 1.
        filter.Page = Math.Max(1, filter.Page);
        // Zero or negative sizes fall back to 50; 500 is clamped to 200.
        filter.PageSize = filter.PageSize <= 0 ? AuditLogService.DefaultPageSize : Math.Min(filter.PageSize, AuditLogService.MaxPageSize);
        // The filter is normalized in place, so the caller's object holds the cleaned values
        // afterwards.
        return _logs.GetPagedAsync(filter, ct);
    }

    /// <summary>Trims a filter value, turning blank into "no filter".</summary>
    private static string? Clean(string? value)
    {
        // Whitespace-only input counts as absent, so "   " applies no filter.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
