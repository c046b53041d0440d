/*
 * Holds the bound storefront configuration: shop lists for the order pilot and for delivery and
 * payment simulation, dictionaries of SMS, Tapin and site settings, and StorefrontSite, which
 * describes one public storefront's approvals, policies, products and order settings.
 * StorefrontDelivery reads DeliverySimulationShops and OrderSms from here, and sites build their
 * public and preview URLs from Host.
 */
namespace ElsaNix.Web.API.Platform;
public sealed class StorefrontOptions
{ public string? ImageDirectory { get; set; } public string[] OrderPilotShops { get; set; } = []; public string[] DeliverySimulationShops { get; set; } = []; public string[] PaymentSimulationShops { get; set; } = []; public Dictionary<string, StorefrontSmsSettings> OrderSms { get; set; } = new(); public Dictionary<string, TapinShopSettings> Tapin { get; set; } = new(); public Dictionary<string, StorefrontSite> Sites { get; set; } = new(); }
/// <summary>One public customer storefront.</summary>
public sealed class StorefrontSite
{
    public bool Published { get; set; }
    // External DNS proof is current only through this timestamp.
    public DateTimeOffset DomainVerifiedUntil { get; set; }
    public bool IdentityApproved { get; set; }
    public bool ActivityApproved { get; set; }
    public string? PreviewKey { get; set; }
    public string Host { get; set; } = "";
    public string CaseId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Contact { get; set; } = "";
    public string Shipping { get; set; } = "";
    public string Returns { get; set; } = "";
    public string Complaints { get; set; } = "";
    public int[] ProductIds { get; set; } = [];
    public int OrderPilotBranchId { get; set; }
    public bool OrderPilotManualPaymentApproved { get; set; }
    public string? OrderPilotPaymentInstructions { get; set; }
    public decimal? OrderPilotCourierCharge { get; set; }
    public decimal? OrderPilotFixedDeliveryCharge { get; set; }
    public bool OrderGatewayApproved { get; set; }
    public bool OrderGatewaySandbox { get; set; }
    public string? OrderGatewayDomain { get; set; }
    public bool PublicOrdersEnabled { get; set; }
    internal bool AutomaticPreview { get; init; }
    /// <summary>
    /// Returns the same instance when the site is published or there is nothing to apply. Otherwise
    /// it returns a shallow copy, so arrays such as ProductIds stay shared with the original. A
    /// null branchId keeps the current branch, while a true deliveryConfigured replaces the fixed
    /// charge, even with null.
    /// </summary>
    internal StorefrontSite WithPilotSettings(int? branchId, decimal? fixedDeliveryCharge, bool deliveryConfigured)
    {
        if (Published || branchId is null && !deliveryConfigured) return this;
        var copy = (StorefrontSite)MemberwiseClone();
        copy.OrderPilotBranchId = branchId ?? OrderPilotBranchId;
        copy.OrderPilotFixedDeliveryCharge = deliveryConfigured ? fixedDeliveryCharge : OrderPilotFixedDeliveryCharge;
        return copy;
    }
    public string Url => $"https://{Host}/store";
    /// <summary>
    /// The preview key sits in the URL fragment, which browsers don't send to the server; a null
    /// key leaves a bare trailing #.
    /// </summary>
    public string PreviewUrl => $"{Url}/review?ngsw-bypass#{PreviewKey}";
    /// <summary>
    /// True only when all five text fields hold non-blank text.
    /// </summary>
    public bool HasPolicies => new[] { Name, Contact, Shipping, Returns, Complaints }.All(x => !string.IsNullOrWhiteSpace(x));
}
