/*
 * Builds the site's outgoing emails, each as a subject, an HTML body and a plain-text body. Every
 * builder goes through Message, which wraps the HTML in EmailPlan.Page with the Brand name. Caller
 * values are HTML-encoded with H in the HTML body only, while the text body carries them
 * unchanged. Counts go through Num so they always render with invariant digits.
 */
using ElsaNix.Web.Domain.Email;
using ElsaNix.Web.Domain.Time;
using System.Globalization;
using System.Net;

namespace ElsaNix.Web.API.Platform;

/// <summary>The marketer's-site emails. Persian, one display area each, plain enough for every mail client.</summary>
public static class PlatformEmails
{
    private const string Brand = "فروش‌آرا";

    /// <summary>
    /// The code is set large, centred and left-to-right, so its digits keep their order inside
    /// right-to-left text. The shop name is encoded in the subject's HTML body but not in the
    /// subject itself.
    /// </summary>
    public static EmailMessage SignupCode(string shopName, string code) => Message("کد تأیید ثبت‌نام – " + shopName,
        $"<p>برای ساخت فروشگاه «{H(shopName)}» این کد را در صفحه‌ی ثبت‌نام بنویسید:</p>" +
        $"<p style=\"font-size:28px;font-weight:bold;letter-spacing:6px;direction:ltr;text-align:center\">{H(code)}</p>" +
        "<p>این کد ۳۰ دقیقه اعتبار دارد. اگر شما ثبت‌نام نکرده‌اید، این ایمیل را نادیده بگیرید.</p>",
        $"کد تأیید ثبت‌نام فروشگاه «{shopName}»: {code}\nاین کد ۳۰ دقیقه اعتبار دارد.");

    /// <summary>
    /// The subject itself carries the code, so it shows wherever only subjects are listed.
    /// </summary>
    public static EmailMessage LoginCode(string code) => Message("کد ورود به حساب فروش‌آرا: " + code,
        "<p>برای ورود به حساب خود در سایت فروش‌آرا این کد را بنویسید:</p>" +
        "<p style=\"font-size:28px;font-weight:bold;letter-spacing:6px;direction:ltr;text-align:center\">" + H(code) + "</p>" +
        "<p>این کد ۱۵ دقیقه اعتبار دارد. اگر شما درخواست نکرده‌اید، این ایمیل را نادیده بگیرید و کد را به کسی ندهید.</p>",
        "کد ورود به حساب فروش‌آرا: " + code + "\nاین کد ۱۵ دقیقه اعتبار دارد. آن را به کسی ندهید.");

    public static EmailMessage ShopReady(string shopName, string address, string userName, string password,
        DateTime? trialEndsUtc)
    {
        // This is empty when there is no trial end, leaving only the shop sentence. The date comes
        // from PersianDay.
        var trial = trialEndsUtc.HasValue ? "دوره‌ی آزمایشی رایگان تا " + PersianDay(trialEndsUtc.Value) + "." : "";
        return Message("فروشگاه شما آماده است – " + shopName,
            $"<p>فروشگاه «{H(shopName)}» ساخته شد. {H(trial)}</p>" +
            $"<p>نشانی: <a href=\"{H(address)}\" dir=\"ltr\">{H(address)}</a></p>" +
            $"<p>نام کاربری: <b dir=\"ltr\">{H(userName)}</b><br>رمز موقت: <b dir=\"ltr\">{H(password)}</b></p>" +
            "<p>در اولین ورود باید رمز را عوض کنید. این ایمیل را برای کسی نفرستید.</p>" +
            "<p>نام کاربری و رمز موقت تا ۳ روز در «حساب من» در سایت فروش‌آرا هم دیده می‌شود.</p>" +
            "<p>اپ اندروید فروش‌آرا را از کافه‌بازار نصب کنید و همین نشانی را در آن بزنید.</p>",
            $"فروشگاه «{shopName}» ساخته شد. {trial}\nنشانی: {address}\nنام کاربری: {userName}\nرمز موقت: {password}\nدر اولین ورود باید رمز را عوض کنید.");
    }

    /// <summary>
    /// A null lastDay drops the validity clause from both bodies, and a non-null one is appended
    /// after the plan and month count.
    /// </summary>
    public static EmailMessage LicenseReady(string name, string planTitle, int months, string lastDay, string link) => Message(
        "لایسنس فروش‌آرا آماده است",
        $"<p>{H(name)} عزیز، پرداخت شما تأیید و لایسنس بسته‌ی «{H(planTitle)}» ({Num(months)} ماهه) صادر شد" + (lastDay == null ? "" : "؛ اعتبار تا " + H(lastDay)) + ".</p>" +
        $"<p><a href=\"{H(link)}\">دریافت فایل لایسنس</a></p>" +
        "<p>در برنامه‌ی فروش‌آرا: تنظیمات ← لایسنس ← «انتخاب فایل لایسنس» و همین فایل را بدهید.</p>",
        "لایسنس بسته‌ی «" + planTitle + "» (" + months + " ماهه) صادر شد" + (lastDay == null ? "" : "؛ اعتبار تا " + lastDay) + "." +
        "\nدریافت فایل: " + link);

    /// <summary>A confirmed payment. Without <paramref name="newCode"/> the installed copy picks the renewal
    /// up by itself; with it, the mail carries the activation code.</summary>
    public static EmailMessage InstallPaid(string name, string planTitle, int months, string lastDay, string newCode, string accountLink)
    {
        // Shared by both bodies, and empty when lastDay is null.
        var until = lastDay == null ? "" : "؛ اعتبار تا " + lastDay;
        // Without newCode the body points the reader to the installed copy's own licence check.
        // With it, the body shows the activation code in large left-to-right type.
        var html = newCode == null
            ? "<p>نصب شما خودش تا یک روز دیگر لایسنس تازه را می‌گیرد؛ برای همین الان: تنظیمات ← لایسنس ← «بررسی الان».</p>"
            : "<p>کد فعال‌سازی:</p><p style=\"font-size:22px;font-weight:bold;letter-spacing:2px;direction:ltr;text-align:center\">" + H(newCode) + "</p>" +
              "<p>در برنامه‌ی فروش‌آرای نصب‌شده روی کامپیوتر فروشگاه: تنظیمات ← لایسنس ← همین کد را بزنید و «فعال‌سازی». این کد را به کسی ندهید.</p>";
        var text = newCode == null
            ? "در برنامه: تنظیمات ← لایسنس ← «بررسی الان»."
            : "کد فعال‌سازی: " + newCode + "\nدر برنامه: تنظیمات ← لایسنس ← همین کد ← «فعال‌سازی».";
        return Message("لایسنس فروش‌آرا آماده است", $"<p>{H(name)} عزیز، پرداخت شما تأیید شد: بسته‌ی «{H(planTitle)}»، {Num(months)} ماهه{H(until)}.</p>"
            + html + $"<p>کدها و تمدید در <a href=\"{H(accountLink)}\">حساب من</a>.</p>",
            $"پرداخت تأیید شد: بسته‌ی «{planTitle}»، {months} ماهه{until}.\n{text}\nحساب من: {accountLink}");
    }

    public static EmailMessage Reminder(string name, int days, string lastDay, string what, string link) => Message(
        Num(days) + " روز تا پایان اشتراک فروش‌آرا",
        $"<p>{H(name)} عزیز، اشتراک {H(what)} شما {Num(days)} روز دیگر ({H(lastDay)}) تمام می‌شود.</p>" +
        $"<p>برای اینکه کار فروشگاه نخوابد، از اینجا تمدید کنید: <a href=\"{H(link)}\" dir=\"ltr\">{H(link)}</a></p>",
        $"اشتراک {what} شما {days} روز دیگر ({lastDay}) تمام می‌شود.\nتمدید: {link}");

    /// <summary>
    /// Each line becomes its own encoded paragraph, so "a\nb" gives
    /// &lt;p&gt;a&lt;/p&gt;&lt;p&gt;b&lt;/p&gt;. The text body is the input unchanged.
    /// </summary>
    public static EmailMessage Notice(string subject, string text) => Message(subject,
        string.Join("", text.Split('\n').Select(l => "<p>" + H(l) + "</p>")), text);

    /// <summary>
    /// Converts a UTC time for the date wording used by ShopReady.
    /// </summary>
    public static string PersianDay(DateTime utc) => PersianDate.FromUtc(utc, false);
    private static EmailMessage Message(string subject, string html, string text) =>
        new(subject, EmailPlan.Page(Brand, html, null), text);
    private static string H(string text) => WebUtility.HtmlEncode(text);
    /// <summary>
    /// Invariant culture makes 12 render as ASCII "12" whatever the thread culture is.
    /// </summary>
    private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);
}
