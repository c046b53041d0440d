using System.Globalization;
using System.Security.Cryptography;
using ElsaNix.Web.Domain.Licensing.Licenses;
using ElsaNix.Web.Domain.Time;

namespace ElsaNix.Web.Domain.Licensing.Sales;

/// <summary>
/// اسباب اصلی و خالص تولید لایسنس: بسته، امکان و سقف، تاریخ‌ها و تقویم، پیکر payload و نام فایل.
/// </summary>
public static class LicenseIssuer
{
    /// <summary>
    /// بسته به کد گزارش‌پذیر (خطا با پیام فارسی).
    /// </summary>
    public static PlanDefinition Plan(string code) => PlanCatalog.Find(code)
        ?? throw new ToolException("بسته باید یکی از این\u200Cها باشد: " + string.Join(", ", PlanCatalog.All.Select(p => p.Code)));

    /// <summary>
    /// شناسه‌ی سرور در قالب ۱۶ حرف و رقم، با یا بدون جداکننده.
    /// </summary>
    public static string NormalizeServerId(string serverId)
    {
        // Only the length check uses ServerIdentity.Normalize. The value returned is the trimmed,
        // upper-cased input, so any separators the user typed stay in it.
        string normalized = serverId.Trim().ToUpperInvariant();
        if (ServerIdentity.Normalize(normalized).Length != 16)
        {
            throw new ToolException("شناسه\u200Cی سرور باید ۱۶ حرف و رقم باشد (مثل ABCD-EFGH-JKMN-PQRS).");
        }
        return normalized;
    }

    /// <summary>
    /// نام امکان بدون حساسیت به بزرگی حروف؛ فقط امکان‌های تعریف‌شده پذیرفته می‌شوند.
    /// </summary>
    public static Feature ParseFeature(string name)
    {
        // Enum.TryParse also accepts numeric text such as "99". IsDefined rejects numbers that
        // match no Feature member.
        if (!Enum.TryParse(name.Trim(), true, out Feature feature) || !Enum.IsDefined(feature))
        {
            throw new ToolException("امکان ناشناخته: " + name + ". امکان\u200Cها: " + string.Join(", ", Enum.GetNames<Feature>()));
        }
        return feature;
    }

    /// <summary>
    /// عدد مثبت یا کلمه‌ی unlimited؛ unlimited یعنی بی‌سقف (null).
    /// </summary>
    public static int? ParseLimit(Limit limit, string value)
    {
        // Zero and negative numbers are rejected. "unlimited" is matched ignoring case and
        // surrounding spaces.
        return value.Trim().Equals("unlimited", StringComparison.OrdinalIgnoreCase)
            ? null
            : int.TryParse(value.Trim(), out int parsed) && parsed > 0
                ? parsed
                : throw new ToolException("سقف " + LicensingTitles.Of(limit) + " باید عدد مثبت یا unlimited باشد.");
    }

    /// <summary>
    /// تاریخ شمسی یا میلادی (yyyy-mm-dd یا yyyy/mm/dd) به روز میلادی؛ سال کمتر از ۱۷۰۰ شمسی خوانده می‌شود.
    /// </summary>
    public static DateTime ParseDate(string text)
    {
        // Persian and Arabic-Indic digits are turned into ASCII first. '-' and '/' are both split
        // on, so mixed separators also pass.
        string[] parts = PersianDigits(text).Trim().Split('-', '/');
        if (parts.Length != 3
            || !int.TryParse(parts[0], out int year)
            || !int.TryParse(parts[1], out int month)
            || !int.TryParse(parts[2], out int day))
        {
            throw new ToolException("تاریخ نامعتبر: " + text + " (مثل 2027-10-25 یا 1406/08/03)");
        }
        try
        {
            // A year below 1700 is read as a Persian year, as in 1406/08/03. A month or day out of
            // range for its calendar surfaces as ToolException, not ArgumentOutOfRangeException.
            return year < 1700
                ? new PersianCalendar().ToDateTime(year, month, day, 0, 0, 0, 0)
                : new DateTime(year, month, day);
        }
        catch (ArgumentOutOfRangeException)
        {
            throw new ToolException("تاریخ نامعتبر: " + text);
        }
    }

    /// <summary>
    /// تاریخ پایان بعد از شروع و مدت ماه: شروع به علاوه‌ی ماه‌ها منهای یک روز.
    /// </summary>
    public static DateTime ExpiryAfterMonths(DateTime startDay, int months) => months <= 0
        ? throw new ToolException("تعداد ماه باید عدد مثبت باشد.")
        : startDay.AddMonths(months).AddDays(-1);

    /// <summary>
    /// ساخت payload لایسنس از پیکر قرارداد: بسته، امکان‌های افزوده‌ی بیرون از بسته، سقف‌ها و بازه‌ی اعتبار به وقت بازار.
    /// </summary>
    public static LicensePayload Build(LicenseTerms terms, DateTime nowUtc)
    {
        PlanDefinition plan = Plan(terms.Plan);
        string customerId = terms.CustomerId.Trim();
        string customerName = terms.CustomerName.Trim();
        if (customerId.Length == 0 || customerName.Length == 0)
        {
            throw new ToolException("شناسه و نام مشتری لازم است.");
        }
        // Only checked when an expiry is given. Expiry equal to start is allowed and gives a
        // one-day license.
        if (terms.ExpiresDay is { } expires && expires < terms.StartDay)
        {
            throw new ToolException("تاریخ انقضا قبل از شروع است.");
        }
        // An unknown extra name throws for the whole build. Extras already in the plan and
        // duplicates are dropped.
        List<Feature> extras = terms.Extras.Select(ParseFeature).Where(f => !plan.Features.Contains(f)).Distinct().ToList();

        // LicenseId is the business-local issue date plus 3 random bytes, which is 6 hex
        // characters. ExpiresUtc is local midnight after the last day, so the end is exclusive: a
        // last day of 2027-10-25 expires at the start of 2027-10-26 local time.
        return new LicensePayload
        {
            LicenseId = $"L-{BusinessClock.ToLocal(nowUtc):yyyyMMdd}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(3))}",
            CustomerId = customerId,
            CustomerName = customerName,
            ServerId = NormalizeServerId(terms.ServerId),
            Plan = plan.Code,
            ExtraFeatures = extras.Select(f => (int)f).ToList(),
            Limits = terms.Limits.ToDictionary(x => (int)x.Key, x => x.Value),
            IssuedUtc = nowUtc,
            StartsUtc = BusinessClock.ToUtc(terms.StartDay.Date),
            ExpiresUtc = terms.ExpiresDay is { } to
                ? BusinessClock.ToUtc(to.Date.AddDays(1))
                : null
        };
    }

    /// <summary>
    /// تمدید با همان مشتری، بسته، امکان‌ها و سقف‌ها از امروز؛ پایان تازه از روز بعد از آخرین روز فعلی (یا از امروز
    /// اگر گذشته باشد) به اندازه‌ی ماه‌ها، و لایسنس بی‌پایان بی‌پایان می‌ماند.
    /// </summary>
    public static LicenseTerms Renewal(LicensePayload current, int months, DateTime today, string? serverId = null)
    {
        // With no expiry the renewal stays open-ended, and months is never checked.
        DateTime? expires = null;
        if (LastDay(current) is { } lastDay)
        {
            // An unexpired license continues without a gap. For example, last day 2027-03-10,
            // today 2027-03-01 and 12 months give 2027-03-11 to 2028-03-10. An expired one
            // restarts from today.
            DateTime start = lastDay >= today ? lastDay.AddDays(1) : today;
            expires = ExpiryAfterMonths(start, months);
        }
        return new LicenseTerms(
            current.CustomerId,
            current.CustomerName,
            serverId ?? current.ServerId,
            current.Plan,
            current.ExtraFeatureValues.Select(f => f.ToString()).ToList(),
            current.Limits.ToDictionary(x => (Limit)x.Key, x => x.Value),
            today,
            expires);
    }

    /// <summary>
    /// آخرین روز معتبر به وقت بازار از روی payload فعلی.
    /// </summary>
    public static DateTime? LastDay(LicensePayload payload) => payload.ExpiresUtc is not { } expires
        ? null
        : BusinessClock.ToLocal(expires.AddTicks(-1)).Date;

    /// <summary>
    /// نام فایل: شناسه‌ی مشتری و شماره‌ی لایسنس.
    /// </summary>
    public static string FileName(LicensePayload payload) => SafeFileName(payload.CustomerId) + "-" + payload.LicenseId + ".lic";

    /// <summary>
    /// فقط حرف‌وعدد یونیکد و خط تیره و زیرخط می‌مانند.
    /// </summary>
    public static string SafeFileName(string text) => new(text.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());

    /// <summary>
    /// Month and day are padded to two digits and the year is not, for example 1406/08/03.
    /// </summary>
    public static string PersianDay(DateTime localDay)
    {
        var calendar = new PersianCalendar();
        return $"{calendar.GetYear(localDay)}/{calendar.GetMonth(localDay):00}/{calendar.GetDayOfMonth(localDay):00}";
    }

    /// <summary>
    /// Converting to business-local time first keeps an instant near UTC midnight on the seller's
    /// local day.
    /// </summary>
    public static string PersianDayOfUtc(DateTime utc) => PersianDay(BusinessClock.ToLocal(utc).Date);

    /// <summary>
    /// عدد با رقم‌های فارسی برای پیام‌های فارسی.
    /// </summary>
    public static string PersianNumber(int n) => new(n.ToString(CultureInfo.InvariantCulture).Select(c => char.IsAsciiDigit(c) ? (char)('\u06F0' + (c - '0')) : c).ToArray());

    /// <summary>
    /// Covers both the Persian (U+06F0) and the Arabic-Indic (U+0660) digit ranges.
    /// </summary>
    private static string PersianDigits(string text) => new(text.Select(c => c is >= '۰' and <= '۹' ? (char)('0' + (c - '۰')) : c is >= '٠' and <= '٩' ? (char)('0' + (c - '٠')) : c).ToArray());
}

/// <summary>
/// خطای فارسی برای نمایش در رابط (تاریخ نامعتبر، امکان و سقف ناشناخته).
/// </summary>
public sealed class ToolException : Exception
{
    public ToolException(string message)
        : base(message)
    {
    }
}
