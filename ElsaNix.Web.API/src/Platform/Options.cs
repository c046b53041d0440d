using ElsaNix.Web.Domain.Email;
using Microsoft.Extensions.Options;

namespace ElsaNix.Web.API.Platform;

/// <summary>
/// The new-tenant platform (shared deployment only): sign-ups, license orders, SMTP and Kavenegar.
/// On-premise installs leave <see cref="Directory"/> empty and none of it runs.
/// </summary>
public sealed class PlatformOptions
{
    /// <summary>
    /// The configuration section these options bind from; renaming it detaches every setting below.
    /// </summary>
    public const string SectionName = "Platform";

    /// <summary>The platform's settings file; empty for an install where no one is to touch them.</summary>
    public string SettingsFile { get; set; }

    /// <summary>The platform's data directory — empty turns the platform off.</summary>
    public string Directory { get; set; }

    /// <summary>The site's own public address.</summary>
    public string PublicSiteUrl { get; set; } = "https://elsanix.com";

    public SignupOptions Signup { get; set; } = new();

    public LicenseSalesOptions LicenseSales { get; set; } = new();

    public PlatformSmtpOptions Smtp { get; set; } = new();

    public PlatformSmsOptions Sms { get; set; } = new();

    /// <summary>
    /// Empty together with OnboardingForAccountShops off keeps onboarding closed even when the
    /// platform is ready.
    /// </summary>
    public string[] OnboardingShops { get; set; } = [];

    public bool OnboardingForAccountShops { get; set; }

    public bool SellerTermsApproved { get; set; }

    /// <summary>Whether onboarding is open: the platform is ready, and someone is actually being let in.</summary>
    public bool OnboardingOpen => Ready && (OnboardingShops.Length > 0 || OnboardingForAccountShops);

    /// <summary>Where the sign-up and order notices are written — the administrator's mailbox.</summary>
    public string NotifyEmail { get; set; }

    /// <summary>The hour reminders go out.</summary>
    public int ReminderHour { get; set; } = 9;

    /// <summary>
    /// Every other readiness check builds on this one, and a whitespace-only directory counts as
    /// empty.
    /// </summary>
    public bool Ready => !string.IsNullOrWhiteSpace(Directory);

    /// <summary>
    /// Email needs both a host and a sender address; the user name is optional.
    /// </summary>
    public bool EmailReady => !string.IsNullOrWhiteSpace(Smtp.Host) && !string.IsNullOrWhiteSpace(Smtp.From);

    /// <summary>SMS is ready once a code template is set.</summary>
    public bool SmsReady => !string.IsNullOrWhiteSpace(Sms.CodeTemplate);

    /// <summary>The public site address without a trailing slash.</summary>
    public string Site => PublicSiteUrl.TrimEnd('/');

    public SmtpTarget Target()
    {
        // Callers get null rather than a half-filled target while email is not set up, so they
        // must check for it.
        if (!EmailReady) return null;
        // All values are trimmed, a blank user name becomes null, and a blank sender name falls
        // back to the fixed display name.
        return new SmtpTarget(
            Smtp.Host.Trim(),
            Smtp.Port,
            Smtp.Ssl,
            string.IsNullOrWhiteSpace(Smtp.UserName) ? null : Smtp.UserName.Trim(),
            Smtp.From.Trim(),
            string.IsNullOrWhiteSpace(Smtp.FromName) ? "فروش‌آرا" : Smtp.FromName.Trim());
    }

    /// <summary>The API host under a base domain.</summary>
    public static string ApiHost(string baseDomain) => $"api.{(baseDomain ?? "").Trim().Trim('.')}";
}

/// <summary>Allowing people to sign up on their own, with an hourly limit.</summary>
public sealed class SignupOptions
{
    public bool Enabled { get; set; } = true;

    public int PerHour { get; set; } = 5;
}

/// <summary>Online sales of licenses — they can be opened and closed.</summary>
public sealed class LicenseSalesOptions
{
    public bool Enabled { get; set; } = true;
}

public sealed class PlatformSmtpOptions
{
    public string Host { get; set; }

    /// <summary>
    /// 587 with Ssl on is the default pair; change them together.
    /// </summary>
    public int Port { get; set; } = 587;

    public bool Ssl { get; set; } = true;

    public string UserName { get; set; }

    public string From { get; set; }

    public string FromName { get; set; }
}

public sealed class PlatformSmsOptions
{
    /// <summary>The Kavenegar template for the sign-up code.</summary>
    public string CodeTemplate { get; set; }

    /// <summary>The template for reminders.</summary>
    public string ReminderTemplate { get; set; }

    /// <summary>The template for the "your shop is open" text.</summary>
    public string ShopReadyTemplate { get; set; }

    /// <summary>A number for review that always gets <see cref="ReviewCode"/>.</summary>
    public string ReviewMobile { get; set; }

    /// <summary>
    /// Used only when it is exactly six ASCII digits after trimming; otherwise the review number
    /// gets no fixed code.
    /// </summary>
    public string ReviewCode { get; set; }

    /// <summary>The most sign-up codes sent in a day.</summary>
    public int DailyLimit { get; set; } = 300;

    /// <summary>Kavenegar's API address.</summary>
    public string ApiBase { get; set; } = "https://api.kavenegar.com";

    /// <summary>
    /// The review code if the mobile is the review number and the code is six digits, otherwise <c>null</c>.
    /// </summary>
    public string ReviewCodeFor(string mobile) =>
        !string.IsNullOrWhiteSpace(ReviewMobile)
        && PlatformSales.Mobile(ReviewMobile) == mobile
        && ReviewCode?.Trim() is { Length: 6 } code && code.All(char.IsAsciiDigit)
            ? code
            : null;
}
