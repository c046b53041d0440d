namespace ElsaNix.Web.Domain.Models.Audit;

/// <summary>
/// A page of the audit log. Null filters match everything; FromUtc is inclusive and ToUtc
/// exclusive. AuditLogService cleans and bounds the values in place before the query.
/// </summary>
public class AuditLogFilterModel
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; }
    public int? UserId { get; set; }
    public string? Action { get; set; }
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
    public string? Search { get; set; }
}
