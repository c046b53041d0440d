namespace ElsaNix.Web.Domain.Licensing.Sales;

/// <summary>
/// مشتری دفتر فروشنده: آن‌چه برای تماس و صدور لایسنس لازم است.
/// </summary>
public sealed class SalesCustomer
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? Phone { get; set; }

    /// <summary>
    /// ایمیل تماس مشتری، اختیاری.
    /// </summary>
    public string? Email { get; set; }

    public string? City { get; set; }

    public string? Notes { get; set; }

    /// <summary>
    /// مشتری سرویس ابری دارد؛ فروشگاه ابری او در <see cref="CloudShop"/> نگه‌داشته می‌شود.
    /// </summary>
    public bool Cloud { get; set; }

    /// <summary>
    /// نام فروشگاه ابری مشتری؛ برای مشتری‌های دیگر خالی.
    /// </summary>
    public string? CloudShop { get; set; }

    /// <summary>
    /// شناسه‌ی سخت‌افزاری سرور مشتری، اختیاری.
    /// </summary>
    public string? ServerId { get; set; }

    public bool Archived { get; set; }

    public DateTime CreatedUtc { get; set; }
}

/// <summary>
/// لایسنس امضا شده با تاریخ و یادداشت در دفتر.
/// </summary>
public sealed class IssuedLicense
{
    public string LicenseId { get; set; } = string.Empty;

    public string CustomerId { get; set; } = string.Empty;

    public DateTime IssuedUtc { get; set; }

    public string? Note { get; set; }

    /// <summary>
    /// Defaults to empty rather than null when nothing is set.
    /// </summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// این لایسنس از بیرون وارد دفتر شده است، نه در همین دفتر صادر شده.
    /// </summary>
    public bool Imported { get; set; }
}

/// <summary>
/// پیکر پرونده‌ی دفتر فروشنده.
/// </summary>
public sealed class SalesBookData
{
    /// <summary>
    /// A new book starts at 1, and so does a file read by a deserializer that omits Version and
    /// leaves the initializer in place.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// A book that lacks these lists starts with empty ones rather than null.
    /// </summary>
    public List<SalesCustomer> Customers { get; set; } = [];

    public List<IssuedLicense> Licenses { get; set; } = [];
}
