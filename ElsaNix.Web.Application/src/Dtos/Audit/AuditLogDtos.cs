using System.Text.Json;

namespace ElsaNix.Web.Application.Dtos.Audit;

/// <summary>
/// فیلتر لاگ فعالیت؛ From و To به UTC تبدیل می‌شوند و صفحه‌بندی را سرویس محدود می‌کند.
/// </summary>
public class AuditLogQueryDto
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int? UserId { get; set; }
    public string? Action { get; set; }
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public string? Search { get; set; }
}

/// <summary>Changes همان JSON ذخیره‌شده است، یا null اگر خوانا نباشد.</summary>
public class AuditLogResponseDto
{
    public long Id { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    public int? UserId { get; set; }
    public string? UserName { get; set; }
    public int? BranchId { get; set; }
    public string Action { get; set; } = "";
    public string? EntityType { get; set; }
    public string? EntityId { get; set; }
    public string? EntityLabel { get; set; }
    public JsonElement? Changes { get; set; }
    public string? Ip { get; set; }
    public string? UserAgent { get; set; }
}
