using System.Text.Json;
using ElsaNix.Web.Domain.Tenancy;
using Microsoft.AspNetCore.Http;

namespace ElsaNix.Web.API.Platform;

/// <summary>
/// A marketer: a code people quote when they sign up, a standing commission on what they bring, and
/// the bank card it is paid to.
///
/// A marketer is how ElsaNix sells: whoever brings a business in gets a cut of what that business
/// pays. [Percent] and [Renewals] are the defaults a signup starts from.
/// </summary>
public sealed class Marketer
{
    public string Id { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Mobile { get; set; }

    /// <summary>Where the money is sent. Required to be paid out, not to record a sale.</summary>
    public string? Card { get; set; }

    /// <summary>
    /// Stored as a percentage, not a fraction, like MarketerSettings.DefaultPercent: 10 means a
    /// tenth.
    /// </summary>
    public decimal Percent { get; set; }

    public bool Renewals { get; set; }
    public DateTime CreatedUtc { get; set; }
    /// <summary>
    /// A new marketer starts active unless set otherwise.
    /// </summary>
    public bool Active { get; set; } = true;
    public string? Note { get; set; }
}

/// <summary>Where a referral reports, so an unknown one is not silently invented.</summary>
public static class ReferralKind
{
    public const string Account = "account";
    public const string Shop = "shop";
    public const string Activation = "activation";

    /// <summary>
    /// A new kind has to be added to this list as well as declared, or it is missing from the set a
    /// kind is checked against.
    /// </summary>
    public static readonly string[] All = [Account, Shop, Activation];
}

/// <summary>
/// A reference seen somewhere: this code asked for a business, or activated a plan.
///
/// These are appended, with the time they were seen, because the reference comes off the browser and
/// can be forged — and a later, legitimate one used to overwrite a conversion.
/// </summary>
public sealed class Referral
{
    public string Kind { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public string MarketerId { get; set; } = string.Empty;
    public DateTime AtUtc { get; set; }

    /// <summary>The browser that sent it — tracing only, and never the IP.</summary>
    public string? By { get; set; }
}

/// <summary>One line of the commission ledger — a payment, or the correction of one.</summary>
public sealed class CommissionEntry
{
    public string Id { get; set; } = string.Empty;
    public string MarketerId { get; set; } = string.Empty;
    /// <summary>
    /// A line counts as a sale unless it is marked otherwise, so a correction has to set its kind
    /// explicitly.
    /// </summary>
    public string Kind { get; set; } = "sale";

    /// <summary>The business it is owed for — what a marketer can see, instead of a licence.</summary>
    public string? Customer { get; set; }

    public string? What { get; set; }
    public string? Channel { get; set; }
    public bool Renewal { get; set; }
    /// <summary>
    /// Amounts are whole rials. The percent the line was worked out at is kept on the line itself,
    /// so a later change to the marketer's rate leaves the line as it was recorded.
    /// </summary>
    public long GrossRial { get; set; }
    public long FeeRial { get; set; }
    public long NetRial { get; set; }
    public decimal Percent { get; set; }
    public long AmountRial { get; set; }
    public DateTime AtUtc { get; set; }
    public string? Key { get; set; }
    public string? Note { get; set; }
    public string? By { get; set; }
}

/// <summary>Where a payment arrived — decides the cost charged against it.</summary>
public static class SaleChannel
{
    /// <summary>
    /// These strings are the keys of MarketerSettings.FeePercent, compared exactly. A channel
    /// spelled or cased differently is charged no fee, and FeeOf throws on a null channel because a
    /// dictionary rejects a null key.
    /// </summary>
    public const string Zarinpal = "zarinpal";

    /// <summary>
    /// At 2.275%, a 1,000,000-rial payment through either store carries a 22,750-rial charge.
    /// </summary>
    public const string Bazaar = "bazaar";
    public const string Myket = "myket";

    /// <summary>Every channel a payment can arrive through.</summary>
    public static readonly string[] All = [Zarinpal, Bazaar, Myket];
}

/// <summary>The rates a payment is worked out from.</summary>
public sealed class MarketerSettings
{
    /// <summary>The share a marketer is paid, before the code's own override.</summary>
    public decimal DefaultPercent { get; set; } = 10m;

    /// <summary>
    /// What each channel charges before it pays anything out — the gateway's 1% and the two stores'
    /// commission.
    /// </summary>
    public Dictionary<string, decimal> FeePercent { get; set; } = new()
    {
        [SaleChannel.Zarinpal] = 1m,
        [SaleChannel.Bazaar] = 2.275m,
        [SaleChannel.Myket] = 2.275m,
    };

    /// <summary>The cost charged against a channel, zero for one it does not know.</summary>
    public decimal FeeOf(string channel) =>
        FeePercent.TryGetValue(channel, out var value) ? value : 0m;

    /// <summary>How long after the payment it is still the marketer's to pay out — the refund window.</summary>
    public int PayoutDays { get; set; } = 30;
}

/// <summary>
/// One payment with its reference already attributed — the shape a marketer sees on their own page
/// and the ledger beside it, and the rows the sum is taken over.
///
/// <para>
/// It is a record, so two readers of the same payment — the ledger and a marketer's page — build the
/// same one and [Equals] settles it, rather than comparing a paraphrase of each.
/// </para>
/// </summary>
public sealed record MarketerSale(
    string Key,
    string Kind,
    string? Customer,
    string Target,
    string? Account,
    string? RefCode,
    DateTime? RefUtc,
    string? Channel,
    long GrossRial,
    DateTime AtUtc,
    string? What
);

public sealed record MarketerInput(
    string? Code,
    string? Name,
    string? Mobile,
    string? Card,
    decimal? Percent,
    bool Renewals,
    bool Active,
    string? Note
);
