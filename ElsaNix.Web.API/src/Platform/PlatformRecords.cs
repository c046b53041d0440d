/*
 * Mutable data classes for the platform's stored state: shop signups, license orders, activation
 * codes, expiry reminders, customer accounts with their login codes and sessions, and queued
 * e-mails. Statuses are plain strings that the controller compares by literal. Only
 * SignupRecord.Login, LicenseOrder.ForActivation and CustomerAccount.ContactEmail compute
 * anything.
 */
namespace ElsaNix.Web.API.Platform;

public sealed class SignupRecord
{
    public string Id { get; set; } = string.Empty;
    public string Shop { get; set; } = string.Empty;
    public string ShopName { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    /// <summary>Starts at "code"; "verified" once the code matches.</summary>
    public string Status { get; set; } = "code";
    public string Ip { get; set; }
    public System.DateTime CreatedUtc { get; set; }
    /// <summary>
    /// Holds PlatformData.Hash of the Id and the code; Verify sets it to null on success.
    /// </summary>
    public string CodeHash { get; set; }
    /// <summary>
    /// Counts wrong codes; Verify stops comparing codes once this reaches its limit.
    /// </summary>
    public int CodeTries { get; set; }
    /// <summary>
    /// Comparing a null expiry with the time gives false, so a record without an expiry never
    /// expires by time in Verify.
    /// </summary>
    public System.DateTime? CodeExpiresUtc { get; set; }
    public System.DateTime? VerifiedUtc { get; set; }
    public System.DateTime? DoneUtc { get; set; }
    public string Problem { get; set; }
    public string DoneBy { get; set; }
    public string Ref { get; set; }              // The referral
    /// <summary>The shop's first administrator's user name.</summary>
    public string AdminUserName { get; set; }
    /// <summary>Sealed; <see cref="Login"/> opens it.</summary>
    public string SealedPassword { get; set; }
    public System.DateTime? LoginUntilUtc { get; set; }

    /// <summary>
    /// The login credentials for the shop: only for a created shop and only until its deadline.
    /// </summary>
    public object Login(System.DateTime nowUtc)
    {
        // Returns null unless every field is present and the deadline is still ahead; a deadline
        // equal to nowUtc counts as passed.
        if (Status != "created" || SealedPassword is null || AdminUserName is null || LoginUntilUtc is null || LoginUntilUtc <= nowUtc)
        {
            return null;
        }
        // When Unseal gives null, Login returns null as well, so callers see no credentials rather
        // than an empty password.
        var pass = PlatformData.Unseal(SealedPassword);
        return pass is null ? null : new { userName = AdminUserName, password = pass, untilUtc = LoginUntilUtc };
    }
}

public sealed class LicenseOrder
{
    public string Id { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;     // Checked with the id when the order is read
    public string ServerId { get; set; } = string.Empty;
    public string Plan { get; set; } = string.Empty;
    public int Months { get; set; }
    public long AmountRial { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Email { get; set; }
    public string Mobile { get; set; }
    public string Authority { get; set; }
    public string Status { get; set; } = "pending";      // pending -> paid/cancelled/failed -> issued
    public string RefId { get; set; }
    public string CardPan { get; set; }
    public string Problem { get; set; }
    public string Ip { get; set; }
    public System.DateTime CreatedUtc { get; set; }
    public System.DateTime? PaidUtc { get; set; }
    public System.DateTime? IssuedUtc { get; set; }
    public string LicenseId { get; set; }
    public string LicenseFileName { get; set; }
    public string LicenseContent { get; set; }
    public string LastDay { get; set; }
    public string ActivationId { get; set; }
    public bool NewActivation { get; set; }

    /// <summary>
    /// True for a new activation or for an order tied to an existing one; the callback sends these
    /// orders to the account page instead of the buy page.
    /// </summary>
    public bool ForActivation => NewActivation || ActivationId is not null;
}

public sealed class LocalActivation
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string CodeHash { get; set; } = string.Empty;
    public string Mobile { get; set; }
    public System.DateTime CreatedUtc { get; set; }
    public string Plan { get; set; }
    public System.DateTime? ExpiresUtc { get; set; }
    public System.DateTime? TrialEndsUtc { get; set; }
    /// <summary>The server the code is for; null while the code is unclaimed.</summary>
    public string ServerId { get; set; }
    /// <summary>
    /// Set together with ServerId when a server claims the code.
    /// </summary>
    public System.DateTime? BoundUtc { get; set; }
    public bool Disabled { get; set; }
    public System.DateTime? LastFetchUtc { get; set; }
    public string LastIp { get; set; }
    public string LastVersion { get; set; }
    public string License { get; set; }
    public string LicenseServerId { get; set; }
    public System.DateTime? LicenseIssuedUtc { get; set; }
    public bool Wanted { get; set; }
    public string Problem { get; set; }

    public System.Collections.Generic.List<System.DateTime> Transfers { get; set; } = new();

    public string SealedCode { get; set; } = string.Empty;
    public List<string> TrialServers { get; set; } = new();
    public List<string> PreviousServers { get; set; } = new();
}

public sealed class ReminderRecord
{
    public string Key { get; set; } = string.Empty;
    public string Customer { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public int Days { get; set; }
    public System.DateTime SentUtc { get; set; }
}

public sealed class CustomerAccount
{
    public string Email { get; set; } = string.Empty;
    public string Name { get; set; }
    public string Mobile { get; set; }
    public System.DateTime CreatedUtc { get; set; }
    public System.DateTime? LastLoginUtc { get; set; }
    public string VerifiedMobile { get; set; }
    public string LinkedEmail { get; set; }

    /// <summary>The e-mail to write to: the account's own, or the linked one for a phone account (see <see cref="AccountId.MobileOf"/>).</summary>
    public string ContactEmail => AccountId.MobileOf(Email) is null ? Email : LinkedEmail;
}

public sealed class AccountLogin
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string CodeHash { get; set; }
    public int Tries { get; set; }
    public System.DateTime CreatedUtc { get; set; }
    public System.DateTime ExpiresUtc { get; set; }
    public string Ip { get; set; }
    public string LinkTo { get; set; }
    public string Ref { get; set; }
}

public sealed class AccountSession
{
    public string TokenHash { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public System.DateTime CreatedUtc { get; set; }
    public System.DateTime LastUtc { get; set; }
    public string Ip { get; set; }
}

/// <summary>An e-mail waiting to be sent.</summary>
public sealed class OutboxMail
{
    public string To { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Html { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public System.DateTime CreatedUtc { get; set; }
    /// <summary>
    /// Counts send attempts for the queued mail, with Problem holding the last error text.
    /// </summary>
    public int Tries { get; set; }
    public string Problem { get; set; }
}
