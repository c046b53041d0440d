namespace ElsaNix.Web.Domain.Licensing;

/// <summary>A sellable plan: its code, Persian title, capabilities and caps (a null cap is unbounded).</summary>
public sealed record PlanDefinition(
    string Code, string Title, IReadOnlySet<Feature> Features, IReadOnlyDictionary<Limit, int?> Limits);

/// <summary>
/// The sellable plans (licensing.md §9.1): the shipped feature and cap tables, pinned by name.
/// Definitions are checked-in, no settings involved.
/// </summary>
public static class PlanCatalog
{
    /// <summary>
    /// Find matches these codes ignoring case. Renaming one stops documents that name the old code
    /// from resolving.
    /// </summary>
    public const string BasicCode = "Basic";
    public const string BusinessCode = "Business";
    public const string ChainCode = "Chain";
    public const string OnlineSalesAddOn = "OnlineSales";
    public const int OnlineSalesTermYears = 1;

    /// <summary>True when the plan holds both capabilities online sale is built from: sales and the catalog.</summary>
    public static bool SupportsOnlineSales(PlanDefinition plan) =>
        plan.Features.Contains(Feature.Sales) && plan.Features.Contains(Feature.Catalog);

    /// <summary>
    /// Business and Chain are built by appending to this array, so each plan holds every capability
    /// of the one below it.
    /// </summary>
    private static readonly Feature[] BasicFeatures =
    {
        Feature.Sales, Feature.Returns, Feature.Catalog, Feature.Inventory, Feature.Purchases,
        Feature.Customers, Feature.Cheques, Feature.BasicReports, Feature.Notifications,
        Feature.Settings,
    };

    private static readonly Feature[] BusinessFeatures =
        BasicFeatures.Concat(new[] { Feature.AdvancedReports, Feature.Excel }).ToArray();

    /// <summary>
    /// TaxSystem is in none of the sold plans. Only Unrestricted, built from every enum value,
    /// includes it.
    /// </summary>
    private static readonly Feature[] ChainFeatures =
        BusinessFeatures.Concat(new[]
        {
            Feature.MultiBranch, Feature.DetailedRoles, Feature.AuditLog, Feature.ScheduledBackup,
        }).ToArray();

    /// <summary>
    /// The plan with every capability and no caps.
    /// </summary>
    public static readonly PlanDefinition Unrestricted =
        new("Unrestricted", "همه\u200Cی امکانات",
            Enum.GetValues<Feature>().ToHashSet(),
            Enum.GetValues<Limit>().ToDictionary(l => l, _ => (int?)null));

    /// <summary>
    /// Basic allows 2 users, 1 branch and 2 devices.
    /// </summary>
    public static readonly PlanDefinition Basic = new(
        BasicCode, "پایه", BasicFeatures.ToHashSet(),
        new Dictionary<Limit, int?>
        {
            [Limit.Users] = 2, [Limit.Branches] = 1, [Limit.Devices] = 2,
        });

    /// <summary>
    /// Business raises users and devices to 5 but keeps a single branch. Multiple branches come
    /// only with Chain.
    /// </summary>
    public static readonly PlanDefinition Business = new(
        BusinessCode, "تجاری", BusinessFeatures.ToHashSet(),
        new Dictionary<Limit, int?>
        {
            [Limit.Users] = 5, [Limit.Branches] = 1, [Limit.Devices] = 5,
        });

    // Chain adds multi-branch, detailed roles, audit log and scheduled backup to Business.
    public static readonly PlanDefinition Chain = new(
        ChainCode, "زنجیره\u200Cای", ChainFeatures.ToHashSet(),
        new Dictionary<Limit, int?>
        {
            // Everything null: unbounded (§6.2).
            [Limit.Users] = null, [Limit.Branches] = null, [Limit.Devices] = null,
        });

    /// <summary>
    /// Unrestricted is not listed, so Find can never return it. The order is Basic, Business,
    /// Chain, and the first code match is taken.
    /// </summary>
    public static IReadOnlyList<PlanDefinition> All { get; } = [Basic, Business, Chain];

    /// <summary>Resolves a plan by code (document PLAN=), null when unknown.</summary>
    public static PlanDefinition? Find(string code) =>
        All.FirstOrDefault(p => string.Equals(p.Code, code, StringComparison.OrdinalIgnoreCase));
}
