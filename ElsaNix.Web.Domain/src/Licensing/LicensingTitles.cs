/*
 * Turns each capability and cap into the Persian title that users see. The licensing exceptions
 * build their messages from these titles, so a wrong entry changes the error text rather than any
 * check.
 */
namespace ElsaNix.Web.Domain.Licensing;

/// <summary>
/// Persian names for capabilities and caps, as the manager and the
/// locked-page message show them (UI_PLAN customer-licensing.md).
/// </summary>
public static class LicensingTitles
{
    /// <summary>
    /// A capability with no listed title falls through to its enum name instead of throwing.
    /// Building a FeatureNotInPlanException or SubscriptionExpiredException message therefore
    /// cannot fail here.
    /// </summary>
    public static string Of(Feature feature) => feature switch
    {
        Feature.Sales => "صندوق و فروش",
        Feature.Returns => "برگشت و ابطال",
        Feature.Catalog => "کالا و دسته",
        Feature.Inventory => "موجودی انبار",
        Feature.Purchases => "خرید و تأمین\u200Cکننده",
        Feature.Customers => "مشتری و حساب مشتری",
        Feature.Cheques => "چک",
        Feature.BasicReports => "گزارش\u200Cهای پایه",
        Feature.AdvancedReports => "گزارش\u200Cهای مالی و پیشرفته",
        Feature.Excel => "ورود و خروج اکسل",
        Feature.MultiBranch => "چند شعبه",
        Feature.DetailedRoles => "نقش\u200Cهای کاربری (مدیر، صندوقدار، انباردار ...)",
        Feature.AuditLog => "لاگ فعالیت",
        Feature.ScheduledBackup => "بکاپ خودکار",
        Feature.Notifications => "هشدار و ایمیل",
        Feature.Settings => "تنظیمات و کاربران",
        Feature.TaxSystem => "سامانه\u200Cی مودیان",
        _ => feature.ToString(),
    };

    /// <summary>
    /// Caps use the same enum-name fallback. PlanLimitReachedException puts this title beside the
    /// number; for example, Limit.Users with max 2 reads as the active-user title with 2.
    /// </summary>
    public static string Of(Limit limit) => limit switch
    {
        Limit.Users => "کاربر فعال",
        Limit.Branches => "شعبه\u200Cی فعال",
        Limit.Devices => "دستگاه",
        _ => limit.ToString(),
    };
}
