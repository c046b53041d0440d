namespace ElsaNix.Web.Domain.Payments;

/// <summary>
/// The gateway's answer to an attempt to verify a payment. The card number comes
/// back masked (like 6037-99**-****-1234) and is stored so the cashier can
/// recognise a customer without ever asking for the full card number.
/// </summary>
public sealed record GatewayVerify(bool Ok, string? RefId, string? CardPan, string? Error);

/// <summary>
/// Payment settings: what is sold and at which price, the card gateway, and the
/// app stores whose signed receipts are honoured.
/// </summary>
public sealed class PaymentOptions
{
    public const string SectionName = "Payments";

    /// <summary>The lowest amount, in Rials, that is offered for sale; cheaper
    /// prices are left out.</summary>
    public const long MinAmountRial = 15_000;

    public string? SettingsFile { get; set; }

    /// <summary>The folder the payment data lives in; selling is not possible
    /// without it.</summary>
    public string? Directory { get; set; }

    /// <summary>Absolute HTTPS base of the public relay (may be empty).
    /// Trailing slash is optional.</summary>
    public string? RelayUrl { get; set; }

    /// <summary>The relay base, always ending in a slash — null in sandbox mode
    /// or when <see cref="RelayUrl"/> is not an absolute HTTPS address.</summary>
    public string? Relay =>
        !Zarinpal.Sandbox
        && Uri.TryCreate(RelayUrl, UriKind.Absolute, out var relay)
        && relay.Scheme == Uri.UriSchemeHttps
            ? RelayUrl!.EndsWith('/') ? RelayUrl : RelayUrl + "/"
            : null;

    /// <summary>Why selling cannot be configured at all, else null.</summary>
    public string? Problem(bool isCloud)
    {
        // Checks run in this order and only the first failing reason is returned.
        if (!isCloud) return "payments are only for cloud shops";
        if (string.IsNullOrWhiteSpace(Directory)) return "Payments:Directory is not set";
        if (Prices().Count == 0) return "Payments:PricesRial has no price";
        // A merchant id is demanded only when no store is enabled, so store receipts alone are
        // enough to sell.
        return !GatewayReady && Stores().Count <= 0 ? "Payments:Zarinpal:MerchantId is not set" : null;
    }

    /// <summary>True when a merchant id is configured at all.</summary>
    public bool GatewayReady => !string.IsNullOrWhiteSpace(Zarinpal.MerchantId);

    public ZarinpalOptions Zarinpal { get; set; } = new();

    public StoreBillingOptions Bazaar { get; set; } = new()
    {
        PublicKey = "MIHNMA0GCSqGSIb3DQEBAQUAA4G7ADCBtwKBrwDGKtzk3IALpwKr4cEZEbBHJM/" +
            "+22hb1i7ZA7zjp5dLuWu6iC8krW4rQ/gnL1Di2LJwZdF0miSiotrMhU8+1EwP3VYvsawXUEMschne/" +
            "2xg+2er23YEIh5z6gBpiDjTcYOyUZ/GKXCV8PYtEcCoKUxjjtWaK/CVRzYU6ZPVp6ipH63i0yUTM/" +
            "8ZLVahddlEV4F5n52H6wQILU4YblnrBWEmRcyAiG3X1tu5RBvwb80CAwEAAQ==",
    };

    public StoreBillingOptions Myket { get; set; } = new()
    {
        PublicKey = "MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQCUYDzKUmztE5svLJ4e9P9fO/HhkA+" +
            "hAQefZEeoAMZHya+FVjnui5FBbJkNczGiTwbG9qtnAKj0IVMf/DJNRyf41uCjOk1a4fruwMc1fcYArbd6U" +
            "ZK+yHQd9/5BKdNYp4aFYvsN278oXHdnNEojoq3SUVznbHI0cDIINd4c12ftvQIDAQAB",
    };

    /// <summary>Every store whose signed receipts this host will honour as a
    /// licence, in a fixed order.</summary>
    public IReadOnlyList<string> Stores()
    {
        var stores = new List<string>();
        // A store needs both Enabled and a non-blank key; Bazaar always comes before Myket.
        if (Bazaar is { Enabled: true } && !string.IsNullOrWhiteSpace(Bazaar.PublicKey)) stores.Add("bazaar");
        if (Myket is { Enabled: true } && !string.IsNullOrWhiteSpace(Myket.PublicKey)) stores.Add("myket");
        return stores;
    }

    /// <summary>The public key a store's receipts verify against, or null for an
    /// unknown store.</summary>
    public string? StoreKey(string store) => store switch
    {
        "bazaar" => Bazaar.PublicKey,
        "myket" => Myket.PublicKey,
        _ => null,
    };

    /// <summary>The plans and terms on sale, in catalog order.</summary>
    public IReadOnlyList<(Licensing.PlanDefinition Plan, int Months, long Amount)> Prices() =>
        Valid(PricesRial);

    /// <summary>The same, for buying a plan outright.</summary>
    public IReadOnlyList<(Licensing.PlanDefinition Plan, int Months, long Amount)>
        LicensePrices() => Valid(LicensePricesRial);

    private static IReadOnlyList<(Licensing.PlanDefinition, int, long)> Valid(
        Dictionary<string, Dictionary<string, long>> table)
    {
        var list = new List<(Licensing.PlanDefinition, int, long)>();
        // Output follows catalog order, then the order of AllowedMonths.
        foreach (var plan in Licensing.PlanCatalog.All)
        {
            // Plan codes are matched ignoring case here, whatever comparer the dictionary holds;
            // the first matching key wins.
            if (table.FirstOrDefault(p => string.Equals(p.Key, plan.Code, StringComparison.OrdinalIgnoreCase))
                .Value is not { } row) continue;
            foreach (var months in AllowedMonths)
            {
                // Term keys are decimal strings such as "12"; keys for terms outside AllowedMonths
                // are never read.
                if (!row.TryGetValue(months.ToString(), out var amount)) continue;
                // The minimum is inclusive: 15000 is kept, 14999 is dropped.
                if (amount >= MinAmountRial) list.Add((plan, months, amount));
            }
        }

        return list;
    }

    /// <summary>The configured amount, or null when this plan and term are not for sale.</summary>
    public long? PriceOf(string? planCode, int months) =>
        Prices().Where(p => string.Equals(p.Plan.Code, planCode, StringComparison.OrdinalIgnoreCase) && p.Months == months)
            .Select(p => (long?)p.Amount).FirstOrDefault();

    /// <summary>The terms, in months, a payment may run for.</summary>
    public static readonly int[] AllowedMonths = [1, 3, 6, 12];

    /// <summary>Amount in Rials per plan and term, e.g. <c>Pro "1": 15000</c>.
    /// A plan without an entry is hidden; amounts below <see cref="MinAmountRial"/>
    /// are left out.</summary>
    public Dictionary<string, Dictionary<string, long>> PricesRial { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The same shape as <see cref="PricesRial"/>, for buying a plan
    /// outright: <c>Pro "12": 15000</c>. A plan without an entry cannot be
    /// bought outright.</summary>
    public Dictionary<string, Dictionary<string, long>> LicensePricesRial { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed class StoreBillingOptions
{
    /// <summary>The store's base64 public key — its signed receipts are honoured
    /// only with one recorded.</summary>
    public string? PublicKey { get; set; }

    /// <summary>False stops its receipts being honoured.</summary>
    public bool Enabled { get; set; } = true;
}

/// <summary>Zarinpal's WebGate — https://www.zarinpal.com.</summary>
public sealed class ZarinpalOptions
{
    public string? MerchantId { get; set; }

    /// <summary>Use the gateway's sandbox instead of real payments.</summary>
    public bool Sandbox { get; set; }

    /// <summary>Another gateway address (e.g. a local stand-in); empty means the live or sandbox host.</summary>
    public string? BaseUrl { get; set; }
}

/// <summary>One subscription purchase, from the moment its gateway request is
/// approved until the customer's app is provisioned with the result.</summary>
public sealed class PaymentRecord
{
    public string Id { get; set; } = string.Empty;

    /// <summary>The plan being bought; an unknown value is never activated.</summary>
    public string Plan { get; set; } = string.Empty;
    public int Months { get; set; }
    public long AmountRial { get; set; }

    /// <summary>The gateway's session token for this payment.</summary>
    public string? Authority { get; set; }

    /// <summary>Which store sent the app here; empty on a gateway payment.</summary>
    public string? Store { get; set; }

    /// <summary>The one-off token a store receipt must carry to be matched with
    /// this payment.</summary>
    public string? PurchaseToken { get; set; }

    /// <summary>The bank's reference number for a successful payment.</summary>
    public string? RefId { get; set; }

    /// <summary>The masked card number returned by the bank for the cashier's
    /// own later identification (e.g. 6037-99**-****-1234). Stored
    /// exactly as the bank masks it.</summary>
    public string? CardPan { get; set; }

    /// <summary>Why a payment that reached the bank still produced no
    /// subscription.</summary>
    public string? Problem { get; set; }
    /// <summary>
    /// IsPaid compares against "paid" exactly, with case.
    /// </summary>
    public string Status { get; set; } = "pending";
    public DateTime CreatedUtc { get; set; }
    public DateTime? CompletedUtc { get; set; }

    /// <summary>The account the payment belongs to. Empty on a record made
    /// before payments had accounts.</summary>
    public int? UserId { get; set; }
    public string? UserName { get; set; }

    /// <summary>The window the purchase covers, and the extra features carried
    /// over from the plan held before.</summary>
    public DateTime? PaidFromUtc { get; set; }
    public DateTime? PaidUntilUtc { get; set; }
    public List<int> ExtraFeatures { get; set; } = [];

    /// <summary>Limits that replace the plan's own ones for this purchase.</summary>
    public Dictionary<int, int?> Limits { get; set; } = [];

    /// <summary>Paid, with an end date, for a plan the catalog still knows.</summary>
    public bool IsPaid =>
        Status == "paid" && PaidUntilUtc.HasValue
        && Licensing.PlanCatalog.Find(Plan) is not null;

    /// <summary>What this purchase amounts to once provisioned: the plan's
    /// features and limits, with the recorded extras and limits applied where
    /// the catalog still knows them.</summary>
    public Licensing.Subscription? ToSubscription()
    {
        if (!IsPaid) return null;
        // IsPaid has already required the catalog to know Plan.
        var plan = Licensing.PlanCatalog.Find(Plan)!;
        // A new dictionary is built so the overrides below never touch the plan's own limits.
        var limits = plan.Limits.ToDictionary(x => x.Key, x => x.Value);
        foreach (var (raw, value) in Limits)
            if (Enum.IsDefined(typeof(Licensing.Limit), raw)) limits[(Licensing.Limit)raw] = value;
        // Feature ids the enum does not define are dropped, and ToHashSet removes any that repeat
        // the plan's features.
        var extra = ExtraFeatures.Where(f => Enum.IsDefined(typeof(Licensing.Feature), f))
            .Select(f => (Licensing.Feature)f);
        return new Licensing.Subscription(plan.Code, plan.Title,
            plan.Features.Concat(extra).ToHashSet(), limits, PaidUntilUtc, "payment");
    }
}

/// <summary>Works out the window a purchase covers, so that paying now extends
/// the current subscription rather than overlapping its own tail.</summary>
public static class RenewalTerms
{
    public const string PaymentSource = "payment";

    public static Terms For(Licensing.Subscription current, Licensing.PlanDefinition plan,
        int months, DateTime nowUtc)
    {
        // Zero or negative terms are rejected before any date is worked out.
        if (months <= 0) throw new ArgumentOutOfRangeException(nameof(months));
        // Days are counted in business-local time, not UTC.
        var today = Time.BusinessClock.ToLocal(nowUtc).Date;
        var from = today;
        IReadOnlyList<Licensing.Feature> extras = Array.Empty<Licensing.Feature>();
        var limits = plan.Limits;
        var keepsCurrent = false;
        if (current.IsTrial)
        {
            // Start from whichever is later, now or when the trial ends.
            if (current.ExpiresUtc is { } trialEnds && trialEnds > nowUtc)
                from = Time.BusinessClock.ToLocal(trialEnds).Date;
        }
        else if (string.Equals(current.PlanCode, plan.Code, StringComparison.OrdinalIgnoreCase))
        {
            // Renewal extends the window the customer has already bought.
            keepsCurrent = true;
            // Only a renewal of the same plan carries over features beyond the plan's own;
            // changing plan drops them.
            extras = current.Features.Where(f => !plan.Features.Contains(f)).ToList();
            // The current limits replace the plan's, so limits adjusted on the old purchase
            // survive the renewal.
            limits = current.Limits;
            if (current.ExpiresUtc is { } currentEnds)
            {
                // Stepping back one tick makes an end at exactly local midnight count against the
                // day before it: an end at 00:00 on the 11th makes the 10th the last paid day, so
                // the renewal starts on the 11th, not the 12th.
                var lastPaidDay = Time.BusinessClock.ToLocal(currentEnds.AddTicks(-1)).Date;
                // A last paid day already behind today is ignored, so a lapsed subscription renews
                // from today and the gap is not paid for.
                if (lastPaidDay >= today) from = lastPaidDay.AddDays(1);
            }
        }

        // The window runs over whole business-local days, turned back into UTC. AddMonths clamps
        // to the month's end, so a start on the 31st plus one month ends on the last day of a
        // shorter month.
        return new Terms(Time.BusinessClock.ToUtc(from), Time.BusinessClock.ToUtc(from.AddMonths(months)),
            extras, limits) { KeepsCurrent = keepsCurrent };
    }

    /// <summary>Which of two subscriptions lasts longer — only the date range
    /// decides; a license without an end date is kept.</summary>
    public static Licensing.Subscription? Later(Licensing.Subscription? license,
        Licensing.Subscription? paid)
    {
        if (paid is null) return license;
        if (license is null) return paid;
        // A license with no end date wins even over a paid subscription.
        if (license.ExpiresUtc is not { } licenseEnds) return license;
        // A paid subscription must end strictly later to win; on a tie the license is kept.
        return paid.ExpiresUtc is { } paidEnds && paidEnds > licenseEnds ? paid : license;
    }

    /// <param name="Extras">Features the current subscription has that the plan
    /// itself does not grant, kept when the same plan is renewed.</param>
    /// <param name="KeepsCurrent">True when these terms extend the same plan
    /// instead of changing it.</param>
    public sealed record Terms(DateTime FromUtc, DateTime UntilUtc, IReadOnlyList<Licensing.Feature> Extras,
        IReadOnlyDictionary<Licensing.Limit, int?> Limits)
    {
        public bool KeepsCurrent { get; init; }
    }
}
