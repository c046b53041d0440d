/*
 * Normalizes and checks email input, makes and verifies confirmation codes and unsubscribe tokens,
 * validates SMTP settings, decides when the daily digest is due, and builds the Persian
 * right-to-left messages. A code from NewCode is hashed with HashCode together with the user id
 * and the address. CodeMatches rehashes what the person typed, after converting Persian or
 * Arabic-Indic digits, and compares the two hashes in fixed time. Code, Test, Backup and Digest
 * each fill an EmailMessage whose HTML is wrapped by Page. When an unsubscribe URL is given, the
 * same link also goes into the plain text through AddUnsubscribe.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using ElsaNix.Web.Domain.Alerts;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;
using ElsaNix.Web.Domain.Time;

namespace ElsaNix.Web.Domain.Email;

/// <summary>
/// The HTML and the plain-text body are built side by side by the EmailPlan builders, so both carry
/// the same lines.
/// </summary>
public sealed record EmailMessage(string Subject, string Html, string Text);

/// <summary>
/// Your own email as the app shows it.
/// </summary>
public sealed class EmailAccountState
{
    public bool Available { get; init; }

    /// <summary>Verified address. Null until one has been confirmed.</summary>
    public string? Address { get; init; }

    /// <summary>The address waiting for its code, if a change is under way.</summary>
    public string? PendingAddress { get; init; }

    public DateTime? CodeExpiresUtc { get; init; }

    public bool DigestEnabled { get; init; }

    public bool BackupEnabled { get; init; }

    public bool CanGetBackup { get; init; }
}

/// <summary>
/// One user who may receive a dispatch email, with the scope their roles give them.
/// </summary>
public sealed class EmailRecipient
{
    public int UserId { get; init; }

    public string UserName { get; init; } = string.Empty;

    public string DisplayName { get; init; }

    public string Address { get; init; } = string.Empty;

    public IReadOnlyList<string> Roles { get; init; } = [];

    public int? SellerId { get; init; }

    public int? BranchId { get; init; }

    public bool DigestEnabled { get; init; }

    public bool BackupEnabled { get; init; }

    public string UnsubscribeToken { get; init; }

    public DateTime? LastDigestDate { get; init; }
}

/// <summary>
/// What one person's digest needs.
/// </summary>
public sealed class DigestAccess
{
    public bool Sales { get; init; }

    public AlertAccess Alerts { get; init; } = new();

    public RequestScopeModel Scope { get; init; } = new();
}

/// <summary>
/// What a person's digest is made of.
/// </summary>
public sealed class DigestContent
{
    public string ShopName { get; init; } = string.Empty;

    public string PersonName { get; init; } = string.Empty;

    /// <summary>
    /// Digest formats this without a time, and the result appears both in the greeting and in the
    /// subject.
    /// </summary>
    public DateTime Today { get; init; }

    /// <summary>Null when there are no figures to show.</summary>
    public SalesSummaryModel? Yesterday { get; init; }

    public IReadOnlyList<AlertItem> Alerts { get; init; } = [];
}

/// <summary>
/// The work that decides anything about email, with no database and no network in it.
/// </summary>
public static class EmailPlan
{
    /// <summary>How long a confirmation code works for.</summary>
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(15);

    /// <summary>Wrong codes before the sent one is thrown away.</summary>
    public const int MaxCodeAttempts = 5;

    /// <summary>
    /// NewCode draws below 10 to this power, and CodeMatches requires exactly this many digits, so
    /// both move together when it changes; values above 9 would not fit the cast to int in NewCode.
    /// </summary>
    public const int CodeDigits = 6;

    /// <summary>Again, after a minute.</summary>
    public static readonly TimeSpan ResendAfter = TimeSpan.FromSeconds(60);

    /// <summary>How many alert lines the daily summary carries before the rest are left
    /// for the screen to show.</summary>
    public const int MaxDigestAlerts = 30;

    /// <summary>
    /// The address as it is used and compared, or null when it is not one.
    /// </summary>
    public static string? NormalizeAddress(string? input)
    {
        // Trimming comes first, so surrounding spaces are accepted, but any whitespace left inside
        // the address rejects it.
        var a = input?.Trim();
        if (string.IsNullOrEmpty(a) || a.Length > Entities.Security.UserEmail.AddressMaxLength || a.Any(char.IsWhiteSpace))
        {
            return null;
        }

        try
        {
            // MailAddress also accepts forms such as a display name with an address in angle
            // brackets; requiring its Address to equal the whole input and its DisplayName to be
            // empty limits the result to a bare address.
            var parsed = new MailAddress(a);
            // LastIndexOf finds the '@' that splits local part from domain; it must not be the
            // first or the last character, so neither side is empty.
            var at = parsed.Address.LastIndexOf('@');
            // The lowercased form is what gets stored and compared, so two spellings that differ
            // only in case count as one address.
            return parsed.Address == a
                && string.IsNullOrEmpty(parsed.DisplayName)
                && at > 0
                && at < a.Length - 1
                    ? a.ToLowerInvariant()
                    : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Six digits a person reads off a screen.</summary>
    public static string NewCode() =>
        RandomNumberGenerator.GetInt32(0, (int)Math.Pow(10, CodeDigits))
            .ToString(new string('0', CodeDigits), System.Globalization.CultureInfo.InvariantCulture);

    public static string NewToken() =>
        // 32 random bytes as hex, not base64: the token goes in a URL and people copy it.
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>
    /// The code tied to its user and to the address it was sent to, so it cannot be
    /// replayed against another account or copied to another address.
    /// </summary>
    public static string HashCode(int userId, string address, string code) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{userId}:{address}:{code}")))
            .ToLowerInvariant();

    public static bool CodeMatches(string storedHash, int userId, string address, string code)
    {
        if (storedHash is null || code is null)
        {
            return false;
        }

        // Trimming and digit conversion happen before the length check, so " ۱۲۳۴۵۶ " is accepted
        // as 123456.
        var actual = ToLatinDigits(code.Trim());
        // A wrong length or a non-digit fails without hashing at all.
        if (actual.Length != CodeDigits || !actual.All(char.IsAsciiDigit))
        {
            return false;
        }

        // FixedTimeEquals gives false for differing lengths; the stored hash must be lowercase
        // hex, because HashCode only produces lowercase.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(HashCode(userId, address, actual)),
            Encoding.ASCII.GetBytes(storedHash));
    }

    /// <summary>
    /// A code a person typed, in either Persian or Latin digits.
    /// </summary>
    public static string ToLatinDigits(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // Each character maps one to one, so the length never changes: '۷' (Persian) and '٧'
            // (Arabic-Indic) both become '7', and any other character passes through as it is.
            sb.Append(c is >= '۰' and <= '۹' ? (char)('0' + (c - '۰'))
                : c is >= '٠' and <= '٩' ? (char)('0' + (c - '٠'))
                : c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Empty or null on either side is never a match, even when both are empty, and differing
    /// lengths are rejected before the fixed-time comparison.
    /// </summary>
    public static bool SameTokens(string? stored, string? given) =>
        !string.IsNullOrEmpty(stored)
        && !string.IsNullOrEmpty(given)
        && stored.Length == given.Length
        && CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(stored),
            Encoding.ASCII.GetBytes(given));

    /// <summary>
    /// Checked when the settings are saved, so a typo is told to the person who made it.
    /// </summary>
    public static string? Validate(EmailSettings s)
    {
        // The first failing check returns its Persian message and null means valid. Format checks
        // run before the Enabled checks, so a malformed host or sender is reported even while
        // email is switched off.
        if (s.SmtpPort is < 1 or > 65535)
        {
            return "پورت SMTP باید بین ۱ تا ۶۵۵۳۵ باشد";
        }

        if (s.DigestHour is < 0 or > 23)
        {
            return "ساعت خلاصه\u200cی روزانه باید بین ۰ تا ۲۳ باشد";
        }

        // The host is optional here, but when given its trimmed form must be at most 200
        // characters and contain no whitespace.
        if (!string.IsNullOrWhiteSpace(s.SmtpHost)
            && (s.SmtpHost.Trim().Length > 200 || s.SmtpHost.Trim().Any(char.IsWhiteSpace)))
        {
            return "نشانی سرور SMTP نامعتبر است";
        }

        if (!string.IsNullOrWhiteSpace(s.FromAddress) && NormalizeAddress(s.FromAddress) is null)
        {
            return "ایمیل فرستنده نامعتبر است";
        }

        if (!string.IsNullOrWhiteSpace(s.PublicUrl) && NormalizePublicUrl(s.PublicUrl) is null)
        {
            return "نشانی سرور برای لینک لغو باید با http:// یا https:// شروع شود";
        }

        // Only turning email on makes the host and the sender address required.
        if (s.Enabled && string.IsNullOrWhiteSpace(s.SmtpHost))
        {
            return "برای روشن کردن ایمیل، نشانی سرور SMTP لازم است";
        }

        if (s.Enabled && string.IsNullOrWhiteSpace(s.FromAddress))
        {
            return "برای روشن کردن ایمیل، ایمیل فرستنده لازم است";
        }

        return null;
    }

    public static string? NormalizePublicUrl(string? url)
    {
        // Trailing slashes are removed before the length and scheme checks, so the returned base
        // never ends in '/'. Case is kept as typed, unlike addresses.
        var u = url?.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(u) || u.Length > 300)
        {
            return null;
        }

        // Only an absolute http or https URL with no query and no fragment is accepted, since
        // UnsubscribeUrl appends a path and its own query string.
        return Uri.TryCreate(u, UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps)
            && string.IsNullOrEmpty(parsed.Query) && string.IsNullOrEmpty(parsed.Fragment)
                ? u
                : null;
    }

    public static string UnsubscribeUrl(string baseUrl, int userId, string token) =>
        $"{baseUrl.TrimEnd('/')}/api/Email/unsubscribe?u={userId}&t={Uri.EscapeDataString(token)}";

    /// <summary>
    /// What to write about a failed send: the outer message and the inner ones that say
    /// why the server refused.
    /// </summary>
    public static string ShortError(Exception ex)
    {
        var lines = new List<string>();
        // Follows the InnerException chain from outermost to innermost, keeping at most three
        // non-blank messages and skipping repeats.
        for (var e = ex; e is not null && lines.Count < 3; e = e.InnerException)
        {
            if (!string.IsNullOrWhiteSpace(e.Message)
                && !lines.Contains(e.Message))
            {
                lines.Add(e.Message.Trim());
            }
        }

        // Line breaks inside messages become spaces, so the result stays on one line.
        var text = string.Join(" ← ", lines).ReplaceLineEndings(" ");

        // Anything over 400 characters is cut to 399 plus an ellipsis, so the result is at most
        // 400 characters.
        return text.Length > 400 ? text[..399] + "…" : text;
    }

    public static bool DigestDue(DateTime nowLocal, int hour, DateTime? lastDate) =>
        nowLocal.Hour >= hour && (lastDate is null || lastDate.Value.Date < nowLocal.Date);

    /// <summary>The newest alert, if it is not the one already emailed.</summary>
    public static AlertItem? NewBackupAlert(IEnumerable<AlertItem> backupAlerts, string? lastKey)
    {
        // Returns null for an empty sequence. Alerts with no AtUtc sort last in descending order,
        // so they are picked only when none has a time.
        var newest = backupAlerts.OrderByDescending(a => a.AtUtc).FirstOrDefault();
        // When the newest alert's key equals the last one emailed, nothing is returned, even if
        // older alerts differ.
        return newest is not null && newest.Key != lastKey ? newest : null;
    }

    public static EmailMessage Code(string shopName, string code)
    {
        // Num uses the invariant culture, so the minutes appear in Latin digits inside the Persian
        // text.
        var minutes = Num((int)CodeLifetime.TotalMinutes);
        var text = $"کد تأیید ایمیل شما در {shopName}: {code}\n" +
                   $"این کد {minutes} دقیقه اعتبار دارد. اگر شما درخواست نداده\u200cاید، این ایمیل را نادیده بگیرید.";
        var html = Page(shopName,
            $"<p>کد تأیید ایمیل شما:</p>" +
            $"<p style=\"font-size:28px;font-weight:bold;letter-spacing:6px;direction:ltr;text-align:center\">{H(code)}</p>" +
            $"<p>این کد {minutes} دقیقه اعتبار دارد. اگر شما درخواست نداده\u200cاید، این ایمیل را نادیده بگیرید.</p>",
            unsubscribeUrl: null);
        return new EmailMessage("کد تأیید ایمیل – " + shopName, html, text);
    }

    public static EmailMessage Test(string shopName, DateTime nowUtc)
    {
        var now = PersianDate.FromUtc(nowUtc, withTime: true);
        return new EmailMessage(
            "ایمیل آزمایشی – " + shopName,
            Page(shopName, $"<p>این یک ایمیل آزمایشی از فروش\u200cآرا است ({H(now)}).</p>" +
                           "<p>اگر آن را می\u200cبینید، تنظیمات SMTP درست است.</p>", null),
            $"این یک ایمیل آزمایشی از فروش\u200cآرا است ({now}). اگر آن را می\u200cبینید، تنظیمات SMTP درست است.");
    }

    public static EmailMessage Backup(string shopName, AlertItem alert, string? unsubscribeUrl)
    {
        // With no AtUtc, when is empty, and both the HTML and the text leave out the time line.
        var when = alert.AtUtc is { } u ? PersianDate.FromUtc(u, withTime: true) : "";
        var html = "<p style=\"color:#b91c1c;font-weight:bold\">" + H(alert.Title) + "</p>" +
                   (when.Length > 0 ? "<p>زمان: <span dir=\"ltr\">" + H(when) + "</span></p>" : "") +
                   "<p>در برنامه به صفحه\u200cی «بکاپ» بروید، خطا را ببینید و یک بکاپ دستی بگیرید.</p>";
        var text = alert.Title + (when.Length > 0 ? " (" + when + ")" : "") +
                   "\nدر برنامه به صفحه\u200cی «بکاپ» بروید، خطا را ببینید و یک بکاپ دستی بگیرید.";
        return new EmailMessage("هشدار بکاپ – " + shopName, Page(shopName, html, unsubscribeUrl),
            AddUnsubscribe(text, unsubscribeUrl));
    }

    public static EmailMessage Digest(DigestContent c, string? unsubscribeUrl)
    {
        var date = PersianDate.Format(c.Today, withTime: false);
        var html = new StringBuilder($"<p>سلام {H(c.PersonName)}،</p>" +
                                     $"<p>خلاصه\u200cی امروز <span dir=\"ltr\">{H(date)}</span>:</p>");
        var text = new StringBuilder($"سلام {c.PersonName}،\nخلاصه\u200cی امروز {date}:\n");

        // The sales table appears only when there are figures; the alerts section is always
        // written, with a line saying none are active when the list is empty.
        if (c.Yesterday is { } y)
        {
            html.Append("<h3 style=\"margin:16px 0 8px\">فروش دیروز</h3><table style=\"border-collapse:collapse\">");
            text.Append("\nفروش دیروز:\n");

            // Writes each row into both builders, so the HTML table and the text list stay in
            // step.
            void Row(string label, string value)
            {
                html.Append($"<tr><td style=\"padding:4px 0 4px 16px;color:#555\">{H(label)}</td><td style=\"padding:4px 0;font-weight:bold\">{H(value)}</td></tr>");
                text.Append($"- {label}: {value}\n");
            }

            Row("تعداد فاکتور", Num(y.TotalInvoices));
            Row("فروش خالص", Money(y.TotalNet));
            Row("برگشتی", Money(y.TotalReturns));
            Row("تخفیف", Money(y.TotalDiscount));
            html.Append("</table>");
        }

        html.Append("<h3 style=\"margin:16px 0 8px\">هشدارها</h3>");
        text.Append("\nهشدارها:\n");
        if (c.Alerts.Count == 0)
        {
            html.Append("<p style=\"color:#555\">هشدار فعالی نیست.</p>");
            text.Append("هشدار فعالی نیست.\n");
        }
        else
        {
            html.Append("<ul style=\"padding-right:20px;margin:0\">");
            // With 42 alerts, 30 are listed and the line below reports the other 12.
            var shown = c.Alerts.Take(MaxDigestAlerts);
            foreach (var a in shown)
            {
                // Danger alerts are shown in red; every other severity uses the amber color.
                var color = a.Severity == AlertSeverity.Danger ? "#b91c1c" : "#92400e";
                html.Append($"<li style=\"margin:4px 0;color:{color}\">{H(a.Title)}</li>");
                text.Append($"- {a.Title}\n");
            }

            html.Append("</ul>");
            if (c.Alerts.Count > MaxDigestAlerts)
            {
                var more = "و " + Num(c.Alerts.Count - MaxDigestAlerts) + " هشدار دیگر در برنامه";
                html.Append($"<p style=\"color:#555\">{H(more)}</p>");
                text.Append(more + "\n");
            }
        }

        return new EmailMessage("خلاصه\u200cی روزانه – " + c.ShopName + " – " + date,
            Page(c.ShopName, html.ToString(), unsubscribeUrl),
            AddUnsubscribe(text.ToString(), unsubscribeUrl));
    }

    /// <summary>The page an unsubscribe link opens.</summary>
    public static string UnsubscribePage(string actionUrl, bool done, bool valid)
    {
        // An invalid link wins over done. Opening a valid link only shows a button, and emails are
        // turned off by the form's POST to actionUrl; a null actionUrl becomes an empty action.
        var body = !valid
            ? "<p>این لینک معتبر نیست یا قبلاً استفاده شده است. ایمیل\u200cها را در برنامه، صفحه\u200cی «تنظیمات» ← «ایمیل من» خاموش کنید.</p>"
            : done
                ? "<p style=\"font-weight:bold\">ایمیل\u200cهای خلاصه\u200cی روزانه و هشدار بکاپ برای شما خاموش شد.</p>" +
                  "<p>هر وقت خواستید، در برنامه از صفحه\u200cی «تنظیمات» ← «ایمیل من» دوباره روشنشان کنید.</p>"
                : "<p>با زدن دکمه\u200cی زیر، دیگر خلاصه\u200cی روزانه و هشدار بکاپ برایتان ایمیل نمی\u200cشود.</p>" +
                  "<form method=\"post\" action=\"" + H(actionUrl ?? "") + "\"><button type=\"submit\" " +
                  "style=\"font:inherit;padding:10px 20px;border:0;border-radius:8px;background:#0284c7;color:#fff;cursor:pointer\">لغو ایمیل\u200cها</button></form>";
        return "<!doctype html><html lang=\"fa\" dir=\"rtl\"><head><meta charset=\"utf-8\">" +
               "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>لغو ایمیل – فروش\u200cآرا</title></head>" +
               "<body style=\"font-family:Tahoma,sans-serif;max-width:480px;margin:40px auto;padding:0 16px;line-height:1.8\">" +
               "<h2>فروش\u200cآرا</h2>" + body + "</body></html>";
    }

    public static string Page(string shopName, string body, string? unsubscribeUrl)
    {
        // The footer appears only when an unsubscribe URL is given, and the URL is HTML-encoded
        // inside the href.
        var footer = unsubscribeUrl is null
            ? ""
            : "<p style=\"font-size:12px;color:#777;margin-top:24px\">این ایمیل را خودتان در برنامه روشن کرده\u200cاید. " +
              "<a href=\"" + H(unsubscribeUrl) + "\" style=\"color:#0284c7\">لغو این ایمیل\u200cها</a></p>";
        return "<!doctype html><html lang=\"fa\" dir=\"rtl\"><head><meta charset=\"utf-8\"></head>" +
               "<body style=\"margin:0;padding:16px;background:#f1f5f9\">" +
               "<div dir=\"rtl\" style=\"font-family:Tahoma,sans-serif;font-size:14px;line-height:1.8;max-width:560px;margin:0 auto;" +
               "background:#fff;border-radius:12px;padding:20px;color:#111;text-align:right\">" +
               $"<div style=\"font-size:18px;font-weight:bold;margin-bottom:12px\">{H(shopName)}</div>{body}{footer}" +
               "<p style=\"font-size:11px;color:#999;margin-top:16px\">فروش\u200cآرا</p></div></body></html>";
    }

    static string AddUnsubscribe(string text, string? url) =>
        url is null ? text : text + "\n\nلغو این ایمیل\u200cها: " + url;

    static string H(string text) => System.Net.WebUtility.HtmlEncode(text);

    /// <summary>
    /// N0 in the invariant culture groups thousands with commas, for example 1234567 becomes
    /// "1,234,567".
    /// </summary>
    static string Num(int n) => n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// N0 rounds the decimal to a whole number before the rial suffix is added, so fractions are
    /// never shown.
    /// </summary>
    static string Money(decimal amount) => amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " ریال";
}
