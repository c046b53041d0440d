/*
 * Pairs an optional license payload with an optional error from reading or checking a license, and
 * turns the error into a message a user can read. Fail builds a failed result and can keep the
 * payload, so a caller can still show what a rejected but signed license says.
 */
namespace ElsaNix.Web.Domain.Licensing;

/// <summary>The outcome of reading and checking a license. Never carries a signing key.</summary>
public sealed record LicenseCheck(LicensePayload? Payload, LicenseError? Error)
{
    /// <summary>
    /// Validity depends only on Error; a payload alone does not make a check valid.
    /// </summary>
    public bool IsValid => Error is null;

    /// <summary>
    /// A valid check has no message, and an error value without its own text falls back to its enum
    /// name.
    /// </summary>
    public string? Message => Error switch
    {
        LicenseError.Malformed => "این فایل لایسنس تابان نیست یا ناقص است. همان فایلی را که فروشنده فرستاده، بدون تغییر انتخاب کنید",
        LicenseError.BadSignature => "امضای لایسنس معتبر نیست؛ فایل دستکاری شده یا از طرف تابان صادر نشده است",
        LicenseError.NewerVersion => "این لایسنس برای نسخه‌ی جدیدتر تابان است. اول سرور را به‌روز کنید",
        LicenseError.WrongServer => "این لایسنس برای سرور دیگری صادر شده است. شناسه‌ی سرور همین صفحه را برای فروشنده بفرستید",
        LicenseError.Expired => "تاریخ این لایسنس تمام شده است. لایسنس تمدیدشده را از فروشنده بگیرید",
        LicenseError.NoTrustedKey => "این نسخه‌ی سرور هنوز کلید بررسی لایسنس ندارد. با فروشنده تماس بگیرید",
        LicenseError.NeedsActivation => "این لایسنس با کد فعال‌سازی گرفته می‌شود، نه با فایل. کد را از «حساب من» در سایت تابان بردارید و در همین صفحه بزنید",
        LicenseError.Stopped => "کد فعال‌سازی این سرور در «حساب من» به کامپیوتر دیگری منتقل یا غیرفعال شد. اگر هنوز روی کامپیوتر دیگری نزده‌اید و همین کامپیوتر را می‌خواهید، همان کد را دوباره همین‌جا بزنید.",
        null => null,
        _ => Error.ToString()
    };

    /// <summary>
    /// Verify passes the payload for WrongServer and Expired, and Read passes it for NewerVersion.
    /// </summary>
    public static LicenseCheck Fail(LicenseError error, LicensePayload? payload = null)
    {
        return new LicenseCheck(payload, error);
    }
}
