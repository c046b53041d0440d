namespace ElsaNix.Web.Domain.Email;

/// <summary>كلمة مرور SMTP تأتي من الإعدادات السرية عند الحاجة.</summary>
public sealed class EmailOptions
{
    public const string SectionName = "Email";

    public string? SmtpPassword { get; set; }
    /// <summary>
    /// Defaults to 30 seconds when configuration gives no value.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
}
