using System.Text.RegularExpressions;
using ElsaNix.Web.API.Tenancy;
using ElsaNix.Web.Domain.Email;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Payments;
using ElsaNix.Web.Domain.Tenancy;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.API.Platform;

/// <summary>A sign-up the service does not allow — its message is the visitor's.</summary>
public sealed class PlatformProblem(int status, string message) : Exception(message)
{
    /// <summary>
    /// 404 means closed, 400 means bad input and 503 means the gateway refused.
    /// </summary>
    public int Status { get; } = status;
}

/// <summary>
/// Sales behind the site: shop sign-ups, and licenses bought online — both saved for the administrator.
/// A sign-up reserves its shop address while it is verified, queued or created, or while its code is still valid.
/// </summary>
public sealed partial class PlatformSales(PlatformData data, PlatformWake wake,
    IOptionsMonitor<PlatformOptions> platform, IOptionsMonitor<TenancyOptions> tenancy,
    IOptionsMonitor<PaymentOptions> payments, IPaymentGateway gateway,
    PlatformMarketers marketers, ILogger<PlatformSales> log)
{
    /// <summary>
    /// Openness is read from the current options on every use — the toggles can change
    /// while the service is running, and the services here are singletons.
    /// </summary>
    private PlatformOptions Options => platform.CurrentValue;

    /// <summary>Sign-ups are open only when the platform is, online sign-ups are allowed, someone can hear the code, and shops can be created.</summary>
    public bool SignupOpen => Options.Ready && Options.Signup.Enabled
        && (Options.EmailReady || Options.SmsReady) && Provisioning;

    /// <summary>Licenses are sold only when the platform is, the gateway is ready, and there are prices.</summary>
    public bool LicenseSalesOpen => Options.Ready && Options.LicenseSales.Enabled
        && payments.CurrentValue.GatewayReady && payments.CurrentValue.LicensePrices().Count > 0;

    /// <summary>Whether the tenants file is set — without it no shop can be created.</summary>
    private bool Provisioning => !string.IsNullOrWhiteSpace(tenancy.CurrentValue.TenantsFile);

    /// <summary>A shop's address under the base domain.</summary>
    public string Address(string shop) => "https://" + shop + "." + tenancy.CurrentValue.BaseDomain;

    /// <summary>Records an online sign-up, reserving the shop's address while it holds.</summary>
    public SignupRecord AddSignup(string shop, string shopName, string mobile, string email,
        string status, string ip, string code, TimeSpan codeLifetime, string refCode = null)
    {
        // Checked before any input, so nothing is validated or stored while sign-ups are closed.
        if (!SignupOpen) throw new PlatformProblem(404, "ثبت‌نام آنلاین فعلاً بسته است؛ با پشتیبانی تماس بگیرید");

        // Lowered before every check, so the stored address is lowercase; null becomes empty,
        // which ShopProblem refuses.
        shop = shop?.Trim().ToLowerInvariant() ?? "";
        var problem = ShopProblem(shop);
        if (problem is not null) throw new PlatformProblem(400, problem);

        var name = shopName?.Trim() ?? "";
        if (name.Length is < 2 or > 100) throw new PlatformProblem(400, "نام فروشگاه را بنویسید (۲ تا ۱۰۰ حرف)");
        // The canonical form is stored, so "+98 912…" and "0912…" are the same person later.
        var normalized = Mobile(mobile)
            ?? throw new PlatformProblem(400, "شماره‌ی موبایل درست نیست (مثل ۰۹۱۲۳۴۵۶۷۸۹)");

        // A referral code that names no marketer is refused rather than dropped.
        var marketer = PlatformMarketers.NormalizeCode(refCode) is not null
            ? marketers.ByCode(refCode) ?? throw new PlatformProblem(400, "کد معرف پیدا نشد؛ آن را از بازاریاب دوباره بپرسید یا خالی بگذارید")
            : null;

        // One instant serves the creation time, the verified time, the code expiry and the hold
        // check below, so they cannot drift apart.
        var now = DateTime.UtcNow;
        var record = new SignupRecord
        {
            Id = PlatformData.NewId(12),
            Shop = shop,
            ShopName = name,
            Mobile = normalized,
            Email = email,
            Ip = ip,
            CreatedUtc = now,
            Status = status,
            Ref = marketer?.Code,
        };
        if (status == "verified") record.VerifiedUtc = now;
        if (code is not null)
        {
            // The raw code is saved nowhere — only its keyed imprint is kept for the confirmation.
            record.CodeHash = PlatformData.Hash(record.Id, code);
            // For example, a two-minute lifetime keeps the address held until two minutes after
            // creation.
            record.CodeExpiresUtc = now + codeLifetime;
        }

        // Under the lock: two people asking at the same time do not tie the same address.
        var taken = data.Signups(list =>
        {
            // Repeats the hold check from ShopProblem, which ran outside the lock and may be stale
            // by now.
            if (list.Any(s => s.Shop == shop && Holds(s, now))) return true;

            // Whoever asks again gets a new code; the earlier one is no longer good.
            list.RemoveAll(s => s.Email == email && s.Status == "code");
            list.Add(record);
            return false;
        });
        if (taken) throw new PlatformProblem(400, "این نشانی همین الان رزرو شده است؛ نشانی دیگری انتخاب کنید");

        // Called only after the record is in the list, so the woken work can see it.
        wake.Poke();
        log.LogInformation("[Platform] Sign-up {SignupId} for shop {Shop} ({Status})", record.Id, shop, record.Status);
        return record;
    }

    /// <summary>Records a license order and returns the payment address the visitor is sent to.</summary>
    public async Task<string> StartLicenseAsync(LicenseBuyRequest request, string email, string ip,
        string fallbackCallback, CancellationToken ct)
    {
        if (!LicenseSalesOpen) throw new PlatformProblem(404, "خرید آنلاین لایسنس فعلاً بسته است؛ با پشتیبانی تماس بگیرید");

        // Only the normalized length is checked; the order keeps this trimmed, upper-cased,
        // Latin-digit form.
        var serverId = EmailPlan.ToLatinDigits((request.ServerId ?? "").Trim().ToUpperInvariant());
        if (ServerIdentity.Normalize(serverId).Length != 16)
            throw new PlatformProblem(400, "شناسه‌ی سرور ۱۶ حرف و رقم است (مثل ABCD-EFGH-JKMN-PQRS)؛ در برنامه: تنظیمات ← لایسنس");

        // The plan code is matched ignoring case and the months exactly; a miss yields a default
        // entry whose Plan is null.
        var price = payments.CurrentValue.LicensePrices()
            .FirstOrDefault(x => string.Equals(x.Plan.Code, request.Plan, StringComparison.OrdinalIgnoreCase) && x.Months == request.Months);
        if (price.Plan is null) throw new PlatformProblem(400, "این بسته و مدت فروخته نمی‌شود");

        var name = request.Name?.Trim() ?? "";
        if (name.Length is < 2 or > 100) throw new PlatformProblem(400, "نام فروشگاه یا خریدار را بنویسید");
        // The mobile is optional: blank is stored as null, but a given number that is not valid is
        // refused.
        var mobile = string.IsNullOrWhiteSpace(request.Mobile) ? null : Mobile(request.Mobile);
        if (!string.IsNullOrWhiteSpace(request.Mobile) && mobile is null)
            throw new PlatformProblem(400, "شماره‌ی موبایل درست نیست");

        var options = payments.CurrentValue;
        // The relay is joined without a separator, so it must end with a slash.
        var callback = options.Relay is { } relay ? relay + "back/license/" : fallbackCallback;

        // The gateway is asked before anything is saved, so a refusal leaves no order, and every
        // saved order has an Authority.
        var started = await gateway.RequestAsync(price.Amount, callback, $"لایسنس فروش‌آرا، بسته‌ی {price.Plan.Title}، {price.Months} ماه، سرور {serverId}", ct);
        if (!started.Ok)
        {
            log.LogWarning("[Platform] Gateway refused a license payment: {Error}", started.Error);
            throw new PlatformProblem(503, "درگاه پرداخت الان در دسترس نیست. چند دقیقه‌ی دیگر دوباره امتحان کنید.");
        }

        var order = new LicenseOrder
        {
            Id = PlatformData.NewId(8),
            Key = PlatformData.NewId(16),
            ServerId = serverId,
            Plan = price.Plan.Code,
            Months = price.Months,
            AmountRial = price.Amount,
            Name = name,
            Email = email,
            Mobile = mobile,
            Authority = started.Authority,
            Ip = ip,
            CreatedUtc = DateTime.UtcNow,
        };
        data.Orders(list =>
        {
            list.Add(order);
            return true;
        });

        // With a relay, the visitor goes to the relay carrying the escaped authority instead of
        // the gateway's own address.
        return options.Relay is { } relayUrl ? relayUrl + "?a=" + Uri.EscapeDataString(started.Authority) : started.RedirectUrl;
    }

    /// <summary>
    /// Starts paying for an install from the panel: the order is tied to <paramref name="activation"/>
    /// (its name and server id are used), or marked as a new activation when there is none.
    /// </summary>
    public async Task<string> StartInstallAsync(string email, LocalActivation activation, string name, string mobile,
        string plan, int months, string ip, string fallbackCallback, CancellationToken ct)
    {
        if (!LicenseSalesOpen) throw new PlatformProblem(404, "خرید آنلاین لایسنس فعلاً بسته است؛ با پشتیبانی تماس بگیرید");

        var price = payments.CurrentValue.LicensePrices()
            .FirstOrDefault(x => string.Equals(x.Plan.Code, plan, StringComparison.OrdinalIgnoreCase) && x.Months == months);
        if (price.Plan is null) throw new PlatformProblem(400, "این بسته و مدت فروخته نمی‌شود");

        // The activation's name overrides the typed one, and the typed name is only used when
        // there is no activation.
        var shop = (activation?.Name ?? name)?.Trim() ?? "";
        if (shop.Length is < 2 or > 100) throw new PlatformProblem(400, "نام فروشگاه را بنویسید (۲ تا ۱۰۰ حرف)");
        var mobileNormalized = string.IsNullOrWhiteSpace(mobile) ? null : Mobile(mobile);
        if (!string.IsNullOrWhiteSpace(mobile) && mobileNormalized is null)
            throw new PlatformProblem(400, "شماره‌ی موبایل درست نیست");

        var options = payments.CurrentValue;
        var callback = options.Relay is { } relay ? relay + "back/license/" : fallbackCallback;

        var started = await gateway.RequestAsync(price.Amount, callback,
            $"لایسنس فروش‌آرا، بسته‌ی {price.Plan.Title}، {price.Months} ماه، {shop}", ct);
        if (!started.Ok)
        {
            log.LogWarning("[Platform] Gateway refused a license payment: {Error}", started.Error);
            throw new PlatformProblem(503, "درگاه پرداخت الان در دسترس نیست. چند دقیقه‌ی دیگر دوباره امتحان کنید.");
        }

        var order = new LicenseOrder
        {
            Id = PlatformData.NewId(8),
            Key = PlatformData.NewId(16),
            ServerId = activation?.ServerId ?? "",
            Plan = price.Plan.Code,
            Months = price.Months,
            AmountRial = price.Amount,
            Name = shop,
            Email = email,
            Mobile = mobileNormalized,
            Authority = started.Authority,
            Ip = ip,
            CreatedUtc = DateTime.UtcNow,
            ActivationId = activation?.Id,
            NewActivation = activation is null,
        };
        data.Orders(list =>
        {
            list.Add(order);
            return true;
        });

        return options.Relay is { } relayUrl ? relayUrl + "?a=" + Uri.EscapeDataString(started.Authority) : started.RedirectUrl;
    }

    /// <summary>
    /// Why a shop address cannot be taken, or <c>null</c>: it must be a valid new name, not an existing
    /// tenant, and not held by a sign-up.
    /// </summary>
    public string ShopProblem(string shop)
    {
        // AddSignup passes an empty string for null, so both land here.
        if (string.IsNullOrEmpty(shop)) return "نشانی فروشگاه را بنویسید";
        var problem = NewShopProblem(shop);
        if (problem is not null) return problem;

        var tenantsFile = tenancy.CurrentValue.TenantsFile;
        // Tenant keys are compared ignoring case, and the file is loaded again on every check.
        if (tenantsFile is not null && TenantsFile.Load(tenantsFile).Tenants().Any(t => string.Equals(t.Key, shop, StringComparison.OrdinalIgnoreCase)))
            return "این نشانی گرفته شده است";

        var now = DateTime.UtcNow;
        // Pending sign-ups count only while the platform is ready.
        return Options.Ready && data.Signups().Any(s => s.Shop == shop && Holds(s, now))
            ? "این نشانی گرفته شده است"
            : null;
    }

    public static string NewShopProblem(string shop)
    {
        if (shop.Length is < 3 or > 30) return "نشانی فروشگاه ۳ تا ۳۰ حرف است";
        // The address starts with a letter, has no trailing or doubled hyphen, and uses only a–z,
        // digits and '-'. "ali-market" passes, while "1shop" and "ali--m" are refused.
        if (!char.IsAsciiLetterLower(shop[0]) || shop.EndsWith('-')
            || shop.Contains("--") || shop.Any(c => !char.IsAsciiLetterLower(c) && !char.IsAsciiDigit(c) && c != '-'))
            return "نشانی فقط حروف کوچک انگلیسی، رقم و خط تیره است؛ با حرف شروع می‌شود و خط تیره فقط وسط و تکی است (مثل ali-market)";
        // These are prefix checks, so any longer name starting with a reserved brand is refused
        // too.
        if (!TenantIds.IsValid(shop) || ReservedNew.Contains(shop)
            || shop.StartsWith("elsanix") || shop.StartsWith("elsanix") || shop.StartsWith("forooshara"))
            return "این نشانی برای خود فروش‌آرا کنار گذاشته شده است؛ نشانی دیگری انتخاب کنید";
        return null;
    }

    // A sign-up takes the place of the address until it is released to a shop or the code expires.
    private static bool Holds(SignupRecord s, DateTime now) => s.Status switch
    {
        "verified" or "waiting" or "created" => true,
        "code" => s.CodeExpiresUtc > now,
        _ => false,
    };

    /// <summary>
    /// Iranian mobile in canonical form (<c>09xxxxxxxxx</c>), or <c>null</c> when it is not one — codes only ever go
    /// to real numbers, and the review number compares this form.
    /// </summary>
    public static string Mobile(string text)
    {
        // Persian digits become Latin, and spaces and hyphens are removed. For example, "+98
        // 912-345-6789" becomes "09123456789".
        var value = EmailPlan.ToLatinDigits(text ?? "").Replace(" ", "").Replace("-", "");
        if (value.StartsWith("+98")) value = "0" + value[3..];
        else if (value.StartsWith("0098")) value = "0" + value[4..];
        return MobilePattern().IsMatch(value) ? value : null;
    }

    /// <summary>Names the service will not give out to shops.</summary>
    static readonly string[] ReservedNew =
        ["review", "mobile", "sms", "email", "login", "register", "billing", "store", "bazaar", "myket",
         "cafebazaar", "google", "android", "ios", "windows", "download", "blog", "docs", "news",
         "server", "cloud", "root", "system"];

    /// <summary>
    /// Exactly eleven digits beginning with 09, and nothing else in the string.
    /// </summary>
    [GeneratedRegex("^09[0-9]{9}$")]
    private static partial Regex MobilePattern();
}

/// <summary>
/// The account id of a mobile-only account: the mobile with a reserved suffix.
/// </summary>
public static class AccountId
{
    /// <summary>
    /// The .invalid ending keeps these ids from ever being a deliverable mail address.
    /// </summary>
    private const string Suffix = "@mobile.elsanix.invalid";

    /// <summary>
    /// Expects the canonical form from PlatformSales.Mobile, so that MobileOf returns the same
    /// number.
    /// </summary>
    public static string OfMobile(string mobile) => mobile + Suffix;

    /// <summary>The mobile in a mobile account id, or <c>null</c> when the id is not one.</summary>
    public static string MobileOf(string id) =>
        id.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase) ? id[..^Suffix.Length] : null;

    /// <summary>The form shown to a person.</summary>
    public static string Show(string id) => MobileOf(id) ?? id;
}

/// <summary>An SMS waiting to be sent — to whom, with which template, until when.</summary>
public sealed class OutboxSms
{
    public string To { get; set; } = "";

    public string Template { get; set; } = "";

    public Dictionary<string, string> Tokens { get; set; } = [];

    public DateTime CreatedUtc { get; set; }

    public DateTime ExpiresUtc { get; set; }

    /// <summary>
    /// The number of send attempts so far.
    /// </summary>
    public int Tries { get; set; }
}

/// <summary>One day's count of sent messages.</summary>
public sealed class SmsDay
{
    public string Day { get; set; } = "";

    public int Count { get; set; }
}

/// <summary>An SMS that could not be sent, with a status and whether the failure is permanent.</summary>
public sealed class SmsProblem(int status, string message, bool permanent = false) : Exception(message)
{
    public int Status { get; } = status;

    /// <summary>
    /// When set, the message is not worth retrying.
    /// </summary>
    public bool Permanent { get; } = permanent;
}
