namespace ElsaNix.Web.Domain.Licensing;

/// <summary>
/// What a license file says. Plain data: no methods with behaviour besides simple lookups.
///
/// Features and limits travel as their numbers ( <see cref="ExtraFeatures"/>,
/// <see cref="Limits"/> ) so a file written by a newer server still deserializes on an older one.
/// <see cref="LicenseFile.Read"/> refuses a file whose numbers it does not know.
/// </summary>
public sealed class LicensePayload
{
    /// <summary>
    /// The default of 1 applies when the field is absent from the JSON. Read refuses anything above
    /// CurrentVersion.
    /// </summary>
    public int Version { get; set; } = 1;

    public string LicenseId { get; set; } = string.Empty;

    public string CustomerId { get; set; } = string.Empty;

    public string CustomerName { get; set; } = string.Empty;

    public string ServerId { get; set; } = string.Empty;

    public string Plan { get; set; } = string.Empty;

    public DateTime IssuedUtc { get; set; }

    public DateTime StartsUtc { get; set; }

    /// <summary>Absent for a licence that does not expire.</summary>
    public DateTime? ExpiresUtc { get; set; }

    /// <summary>The activation code this licence was issued through, if any.</summary>
    public string? ActivationId { get; set; }

    /// <summary>The moment from which the server counts as offline for too long. Absent means
    /// no such limit.</summary>
    public DateTime? OnlineUntilUtc { get; set; }

    public List<int> ExtraFeatures { get; set; } = [];

    /// <summary>
    /// Keys are Limit numbers. A key given here replaces the plan's value for that limit.
    /// </summary>
    public Dictionary<int, int?> Limits { get; set; } = [];

    public bool Trial { get; set; }

    /// <summary>
    /// The catalogue is looked up on every access. Null for a plan this build does not know, which
    /// Read treats as a newer licence.
    /// </summary>
    public PlanDefinition? PlanDefinition => PlanCatalog.Find(Plan);

    /// <summary><see cref="ExtraFeatures"/> as <see cref="Feature"/> values.</summary>
    public IEnumerable<Feature> ExtraFeatureValues => ExtraFeatures.Select(f => (Feature)f);

    public Subscription ToSubscription()
    {
        // A trial ignores Plan, ExtraFeatures and Limits. It grants the unrestricted catalogue
        // plan until ExpiresUtc.
        if (Trial)
        {
            return Subscription.From(PlanCatalog.Unrestricted, [], ExpiresUtc, LicenseFile.Source) with { IsTrial = true };
        }

        // Throws for an unknown plan. Read already refuses payloads whose plan is unknown.
        var definition = PlanDefinition ?? throw new InvalidOperationException("Unknown plan " + Plan);

        // A copy, so overrides never touch the catalogue definition. For example, a plan limit of
        // 5 overridden with 10 gives 10.
        var limits = definition.Limits.ToDictionary(x => x.Key, x => x.Value);
        foreach (var (limit, value) in Limits)
        {
            limits[(Limit)limit] = value;
        }

        // The feature set merges the plan's features and the extras, so a feature listed in both
        // appears once.
        return new Subscription(
            definition.Code,
            definition.Title,
            definition.Features.Concat(ExtraFeatureValues).ToHashSet(),
            limits,
            ExpiresUtc,
            LicenseFile.Source);
    }
}
