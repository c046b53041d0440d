namespace ElsaNix.Web.Domain.Licensing;

/// <summary>
/// What the installation may use: the plan's capabilities and caps, until when, and where the grant
/// came from (licence, payment, settings or trial). <see cref="SubscriptionTerms.Apply"/> sets the
/// phase for a moment; once expired, the plan's capabilities can still be read but not written.
/// </summary>
public sealed record Subscription(
    string PlanCode,
    string PlanTitle,
    IReadOnlySet<Feature> Features,
    IReadOnlyDictionary<Limit, int?> Limits,
    DateTime? ExpiresUtc,
    string Source)
{
    /// <summary>The source a trial reports.</summary>
    public const string TrialSource = "trial";

    private static readonly IReadOnlySet<Feature> NoFeatures = new HashSet<Feature>();

    public bool IsTrial { get; init; }

    public SubscriptionPhase Phase { get; init; } = SubscriptionPhase.Active;

    /// <summary>Business-local days from today to the last day; 0 on the last day, negative after it.</summary>
    public int? DaysLeft { get; init; }

    public DateTime? GraceEndsUtc { get; init; }

    /// <summary>The machine clock was set back past the last time this installation saw.</summary>
    public bool ClockBehind { get; init; }

    /// <summary>The capabilities that can be read but no longer written: all of the plan's once it expired.</summary>
    public IReadOnlySet<Feature> ReadOnlyFeatures => Phase == SubscriptionPhase.Expired ? Features : NoFeatures;

    /// <summary>The plan holds the capability and the subscription has not expired.</summary>
    public bool Has(Feature feature) => Phase != SubscriptionPhase.Expired && Features.Contains(feature);

    /// <summary>The plan holds the capability, whatever the phase.</summary>
    public bool CanRead(Feature feature) => Features.Contains(feature);

    /// <summary>The cap on a limit; null is unbounded.</summary>
    public int? LimitOf(Limit limit) => Limits.GetValueOrDefault(limit);

    /// <summary>A plan with extra capabilities, its own caps and an end (null: none).</summary>
    public static Subscription From(PlanDefinition plan, IEnumerable<Feature> extras, DateTime? expiresUtc, string source) =>
        new(plan.Code, plan.Title, plan.Features.Concat(extras).ToHashSet(), plan.Limits, expiresUtc, source);

    /// <summary>The installation's own trial: the Basic plan for its days from the start (licensing.md §3.4).</summary>
    public static Subscription Trial(DateTime startedUtc, int days) =>
        From(PlanCatalog.Basic, [], startedUtc.AddDays(days), TrialSource) with { IsTrial = true };
}
