namespace ElsaNix.Web.Application.Dtos.Alerts;

/// <summary>هشدارهای کاربر با شمار دیده‌نشده‌ها.</summary>
public class AlertListResponseDto
{
    public List<AlertDto> Items { get; set; } = new();
    public int UnseenCount { get; set; }
    public DateTime CheckedAtUtc { get; set; }
}

/// <summary>
/// Type یکی از cheque، lowStock، subscription یا backup و Severity یکی از warning یا danger است.
/// </summary>
public class AlertDto
{
    public string Key { get; set; } = "";
    public string Type { get; set; } = "";
    public string Code { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Title { get; set; } = "";
    public int? ChequeSource { get; set; }
    public int? ChequeId { get; set; }
    public DateTime? DueDate { get; set; }
    public int? DaysLeft { get; set; }
    public decimal? Amount { get; set; }
    public string? PartyName { get; set; }
    public string? Reference { get; set; }
    public int? BranchId { get; set; }
    public string? BranchName { get; set; }
    public int? Count { get; set; }
    public List<string>? Names { get; set; }
    public DateTime? AtUtc { get; set; }
    public bool Seen { get; set; }
}

public class AlertSeenRequestDto
{
    public List<string> Keys { get; set; }
}

/// <summary>تنظیم هشدارهای فروشنده؛ ChequeDays روزهای پیش از سررسید چک.</summary>
public class AlertSettingsDto
{
    public bool ChequesEnabled { get; set; }
    public int ChequeDays { get; set; }
    public bool LowStockEnabled { get; set; }
    public bool BackupEnabled { get; set; }
}
