namespace ElsaNix.Web.Application.Dtos.Licensing;

/// <summary>متن فایل لایسنس (.lic).</summary>
public class LicenseImportRequestDto
{
    public string Content { get; set; } = "";
}

/// <summary>کد فعال‌سازی برای گرفتن لایسنس از سرور فعال‌سازی.</summary>
public class LicenseActivateRequestDto
{
    public string Code { get; set; } = "";
}

/// <summary>
/// State یکی از none، invalid، offline یا active است.
/// </summary>
public class LicenseStatusResponseDto
{
    public string State { get; set; } = "";
    public string ServerId { get; set; } = "";
    public string? Problem { get; set; }
    public LicenseInfoDto? License { get; set; }
    public bool CanActivate { get; set; }
    public LicenseActivationDto? Activation { get; set; }
}

public class LicenseInfoDto
{
    public string LicenseId { get; set; } = "";
    public string CustomerId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string ServerId { get; set; } = "";
    public string Plan { get; set; } = "";
    public string PlanTitle { get; set; } = "";
    public List<string> ExtraFeatures { get; set; } = new();
    public List<SubscriptionLimitDto> Limits { get; set; } = new();
    public DateTime IssuedUtc { get; set; }
    public DateTime StartsUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public DateTime? ImportedAtUtc { get; set; }
    public bool IsTrial { get; set; }
}

/// <summary>Code نقاب‌خورده است؛ LastTry* آخرین تلاش برای تمدید آنلاین.</summary>
public class LicenseActivationDto
{
    public string Code { get; set; } = "";
    public DateTime? FetchedUtc { get; set; }
    public DateTime? OnlineUntilUtc { get; set; }
    public bool OfflineTooLong { get; set; }
    public DateTime? LastTryUtc { get; set; }
    public string? LastTryOutcome { get; set; }
    public string? LastTryMessage { get; set; }
}

/// <summary>
/// بستهٔ فعلی با همهٔ قابلیت‌ها و سقف‌ها؛ Phase نام کوچک‌شدهٔ SubscriptionPhase است.
/// </summary>
public class SubscriptionResponseDto
{
    public string Plan { get; set; } = "";
    public string PlanTitle { get; set; } = "";
    public string? Source { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public string Phase { get; set; } = "";
    public bool IsTrial { get; set; }
    public DateTime? GraceEndsUtc { get; set; }
    public int? DaysLeft { get; set; }
    public bool ClockBehind { get; set; }
    public List<string> Features { get; set; } = new();
    public List<string> ReadOnlyFeatures { get; set; } = new();
    public List<SubscriptionFeatureDto> AllFeatures { get; set; } = new();
    public List<SubscriptionLimitDto> Limits { get; set; } = new();
}

public class SubscriptionFeatureDto
{
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Enabled { get; set; }
    public bool ReadOnly { get; set; }
}

/// <summary>Max خالی یعنی بی‌سقف؛ Used خالی یعنی شمرده نشده.</summary>
public class SubscriptionLimitDto
{
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public int? Max { get; set; }
    public int? Used { get; set; }
}

/// <summary>بدنهٔ ۴۰۳ وقتی قابلیت در بسته نیست یا دوره تمام شده.</summary>
public class FeatureNotInPlanResponseDto
{
    public string Code { get; set; } = "";
    public string Feature { get; set; } = "";
}

/// <summary>بدنهٔ خطا وقتی به سقف بسته رسیده‌ایم.</summary>
public class PlanLimitReachedResponseDto
{
    public string Code { get; set; } = "";
    public string Limit { get; set; } = "";
    public int Max { get; set; }
}
