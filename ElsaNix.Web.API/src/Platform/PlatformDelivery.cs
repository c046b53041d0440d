/*
 * Plain data shapes for onboarding a shop: each case holds one checklist per service under a
 * string key, plus event lists, documents, quotes and delivery settings. The types carry no
 * checks, so any string is accepted for status values.
 */
namespace ElsaNix.Web.API.Platform;

/// <summary>
/// Its fields match the checklist's Execution, Payment, Activation, With, Deficiency, NextStep and
/// RequestDocument; InternalNote has no matching checklist property.
/// </summary>
public sealed record OnboardingReview(
    string Execution,
    string Payment,
    string Activation,
    string With,
    string Deficiency,
    string NextStep,
    string InternalNote,
    bool RequestDocument = false);

public sealed record OnboardingEvent(DateTime AtUtc, string Actor, string Action, string? Detail = null);
public sealed record OnboardingDocument(string Id, string Service, string Extension, DateTime ExpiresUtc);
public sealed record OnboardingOwnerLink(string Id, string Shop, string TenantKey, string? Account);

/// <summary>
/// The defaults describe a fresh service entry: self mode, submitted, no payment, inactive and with
/// the team, while Deficiency and NextStep stay null until set.
/// </summary>
public sealed class OnboardingChecklist
{
    public string Status { get; set; } = "unknown";
    public string Mode { get; set; } = "self";
    public string Execution { get; set; } = "submitted";
    public string Payment { get; set; } = "none";
    public string Activation { get; set; } = "inactive";
    public string With { get; set; } = "team";
    public string? Deficiency { get; set; }
    public string? NextStep { get; set; }
    public List<OnboardingEvent> Notes { get; set; } = [];
    public bool RequestDocument { get; set; }
}

public sealed class OnboardingCase
{
    public string Id { get; set; } = "";
    public string SignupId { get; set; } = "";
    public string Shop { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Activity { get; set; } = "";
    /// <summary>
    /// Uses the default string comparer, so service keys that differ only in case are separate
    /// entries.
    /// </summary>
    public Dictionary<string, OnboardingChecklist> Services { get; set; } = [];
    public List<OnboardingEvent> History { get; set; } = [];
    public List<OnboardingEvent> DocumentAccess { get; set; } = [];
    public List<OnboardingDocument> Documents { get; set; } = [];
    public List<OnboardingQuote> Quotes { get; set; } = [];
    public int? OrderPilotBranchId { get; set; }
    /// <summary>
    /// Null means no charge has been set, which is different from a charge of zero.
    /// </summary>
    public decimal? OrderPilotFixedDeliveryCharge { get; set; }
    public bool OrderPilotDeliveryConfigured { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public DateTime? OwnerSeenUtc { get; set; }
    public string? SellerTermsVersion { get; set; }
}
