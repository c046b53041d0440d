/*
 * Serves paged audit-log queries by turning the query DTO into an AuditLogFilterModel with its
 * date bounds normalized to UTC. The service returns a page, and each AuditLog entity is mapped to
 * a response DTO. The stored Changes text is parsed into a JsonElement along the way. Page, page
 * size and total are passed back exactly as the service reports them.
 */
using ElsaNix.Web.Application.Dtos;
using ElsaNix.Web.Application.Dtos.Audit;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Entities.Audit;
using ElsaNix.Web.Domain.Models.Audit;
using ElsaNix.Web.Domain.Services.Interfaces;
using System.Text.Json;

namespace ElsaNix.Web.Application.Facades;

public class AuditLogFacade : IAuditLogFacade
{
    private readonly IAuditLogService _service;
    public AuditLogFacade(IAuditLogService service) => _service = service;

    public async Task<PagedResultDto<AuditLogResponseDto>> GetPagedAsync(
        AuditLogQueryDto query, CancellationToken ct = default)
    {
        var result = await _service.GetPagedAsync(new AuditLogFilterModel
        {
            Page       = query.Page,
            PageSize   = query.PageSize,
            UserId     = query.UserId,
            Action     = query.Action,
            EntityType = query.EntityType,
            EntityId   = query.EntityId,
            FromUtc    = ToUtc(query.From),
            ToUtc      = ToUtc(query.To),
            Search     = query.Search
        }, ct);

        return new PagedResultDto<AuditLogResponseDto>
        {
            Items    = result.Items.Select(ToDto).ToList(),
            Page     = result.Page,
            PageSize = result.PageSize,
            Total    = result.Total
        };
    }

    /// <summary>
    /// A null value gives a null Kind, which falls to the default arm and returns null. A Local
    /// value is converted to UTC, so 10:00 local at UTC+2 becomes 08:00. Utc and Unspecified values
    /// keep their clock reading and are only relabeled as Utc, so an unspecified 10:00 stays 10:00.
    /// </summary>
    private static DateTime? ToUtc(DateTime? value) => value?.Kind switch
    {
        DateTimeKind.Local => value.Value.ToUniversalTime(),
        _                  => value is null ? null : DateTime.SpecifyKind(value.Value, DateTimeKind.Utc)
    };

    private static AuditLogResponseDto ToDto(AuditLog l) => new()
    {
        Id          = l.Id,
        OccurredAtUtc = l.OccurredAtUtc,
        UserId      = l.UserId,
        UserName    = l.UserName,
        BranchId    = l.BranchId,
        Action      = l.Action,
        EntityType  = l.EntityType,
        EntityId    = l.EntityId,
        EntityLabel = l.EntityLabel,
        Changes     = ParseChanges(l.Changes),
        Ip          = l.Ip,
        UserAgent   = l.UserAgent
    };

    private static JsonElement? ParseChanges(string? json)
    {
        // Null or empty text yields null without attempting a parse.
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Clone copies the root out of the document, so the element stays usable after the
            // using statement disposes doc.
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Malformed JSON leaves Changes null instead of failing the whole page.
            return null;
        }
    }
}
