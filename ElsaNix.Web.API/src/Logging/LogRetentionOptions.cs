namespace ElsaNix.Web.API.Logging;

/// <summary>
/// نگهداری لاگ‌ها: فایل‌های لاگ روی دیسک توسط Serilog و جدول <c>Base.APILogs</c>
/// توسط سرویس <see cref="LogRetentionService"/>.
/// </summary>
public sealed class LogRetentionOptions
{
    /// <summary>
    /// With DatabaseDays set to zero or less, database log cleanup is switched off entirely.
    /// </summary>
    public const string SectionName = "LogRetention";

    /// <summary>فایل‌های آرشیو لاگ روی دیسک: روزهای نگهداری توسط Serilog (پیش‌فرض ۳۰).</summary>
    public int FileDays { get; set; } = 30;

    /// <summary>حداکثر حجم هر فایل لاگ به مگابایت.</summary>
    public int FileSizeLimitMb { get; set; } = 100;

    /// <summary>ردیف‌های <c>Base.APILogs</c> قدیمی‌تر از این تعداد روز (حذف دسته‌ای).</summary>
    public int DatabaseDays { get; set; } = 90;
}
