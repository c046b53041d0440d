namespace ElsaNix.Web.Domain.Licensing;

/// <summary>
/// A plan named in the settings (section "Licensing"). It runs only where the installation's trust
/// allows settings and neither a licence nor a payment gave a subscription.
/// </summary>
public sealed class LicensingOptions
{
    /// <summary>Basic, Business, Chain or Unrestricted; empty for none.</summary>
    public string? Plan { get; set; }

    /// <summary>Feature names granted beside the plan.</summary>
    public List<string> ExtraFeatures { get; set; } = [];

    public bool HasPlan => !string.IsNullOrWhiteSpace(Plan);

    /// <summary>Why these settings can't be used, or null.</summary>
    public string? Validate()
    {
        if (HasPlan && Definition() is null)
        {
            return "Licensing:Plan " + Plan + " is not a plan";
        }

        var unknown = ExtraFeatures.FirstOrDefault(f => !Enum.TryParse(f, true, out Feature feature) || !Enum.IsDefined(feature));
        return unknown is null ? null : "Licensing:ExtraFeatures " + unknown + " is not a feature";
    }

    /// <summary>The configured plan without an end; <see cref="Validate"/> has passed.</summary>
    public Subscription ToSubscription() =>
        Subscription.From(Definition()!, ExtraFeatures.Select(f => Enum.Parse<Feature>(f, true)), null, "settings");

    private PlanDefinition? Definition() =>
        string.Equals(Plan?.Trim(), PlanCatalog.Unrestricted.Code, StringComparison.OrdinalIgnoreCase)
            ? PlanCatalog.Unrestricted
            : PlanCatalog.Find(Plan?.Trim() ?? "");
}
