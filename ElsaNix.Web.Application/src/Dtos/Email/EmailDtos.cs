namespace ElsaNix.Web.Application.Dtos.Email;

/// <summary>
/// تنظیمات SMTP فروشنده؛ رمز SMTP اینجا نیست و PasswordConfigured و LastError* فقط خواندنی‌اند.
/// </summary>
public class EmailSettingsDto
{
    public bool Enabled { get; set; }
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; }
    public bool SmtpSsl { get; set; }
    public string? SmtpUserName { get; set; }
    public string? FromAddress { get; set; }
    public int DigestHour { get; set; }
    public string? PublicUrl { get; set; }
    public bool PasswordConfigured { get; set; }
    public string? LastError { get; set; }
    public DateTime? LastErrorAtUtc { get; set; }
}

/// <summary>گیرندهٔ ایمیل آزمایشی؛ خالی یعنی ایمیل خود کاربر.</summary>
public class EmailTestRequestDto
{
    public string? To { get; set; }
}

public class EmailTestResultDto
{
    public string To { get; set; } = "";
}

/// <summary>ایمیل کاربر جاری، نشانی در انتظار تأیید و اشتراک‌هایش.</summary>
public class MyEmailDto
{
    public bool Available { get; set; }
    public string? Address { get; set; }
    public string? PendingAddress { get; set; }
    public DateTime? CodeExpiresAtUtc { get; set; }
    public bool DigestEnabled { get; set; }
    public bool BackupEnabled { get; set; }
    public bool CanGetBackup { get; set; }
}

public class EmailCodeRequestDto
{
    public string Address { get; set; } = "";
}

public class EmailConfirmRequestDto
{
    public string Code { get; set; } = "";
}

public class EmailPreferencesDto
{
    public bool DigestEnabled { get; set; }
    public bool BackupEnabled { get; set; }
}
