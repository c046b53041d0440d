namespace ElsaNix.Web.Domain.Payments;

/// <summary>درگاه شروع‌شده — Authority و آدرس ورود یا خطا.</summary>
/// <param name="Authority">شناسهٔ درگاه</param>
/// <param name="RedirectUrl">آدرس پرداخت</param>
/// <param name="Error">خطا</param>
public sealed record GatewayStart(
    string? Authority,
    string? RedirectUrl,
    string? Error)
{
    /// <summary>
    /// Ok depends only on Authority and RedirectUrl, and Error is never consulted.
    /// </summary>
    public bool Ok => Authority is not null && RedirectUrl is not null;
}
