/*
 * Init-only snapshot of a seller's email state for the settings page. It holds no password value,
 * only whether one is configured. SmtpTarget below carries the host, port, TLS flag, login and
 * sender of one SMTP destination.
 */
namespace ElsaNix.Web.Domain.Email;

/// <summary>حالة البريد كما تعرضها لوحة الاعدادات.</summary>
public sealed class EmailSettings
{
    public bool Enabled { get; init; }
    public string? SmtpHost { get; init; }
    public int SmtpPort { get; init; } = 587;
    public bool SmtpSsl { get; init; } = true;
    public string? SmtpUserName { get; init; }
    public string? FromAddress { get; init; }
    public string? PublicUrl { get; init; }
    public int DigestHour { get; init; } = 8;
    /// <summary>
    /// The password value itself is not a member here, only this flag.
    /// </summary>
    public bool PasswordConfigured { get; init; }
    public string? LastError { get; init; }
    public DateTime? LastErrorUtc { get; init; }
}

/// <summary>وجهة SMTP واحدة للارسال.</summary>
public sealed record SmtpTarget(string Host, int Port, bool Ssl, string? UserName, string? FromAddress, string FromName);
