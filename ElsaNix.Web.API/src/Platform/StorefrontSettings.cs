/*
 * Decides whether a tenant shop has a web storefront and what it may do, from live storefront and
 * tenancy options plus onboarding case data. ShopFor maps a request host to a shop, and Find
 * builds the site record, accepting a configured site only if its host maps back to the same shop.
 * Public, GatewayApproved and PublicOrdersApproved add approval checks on that record, each
 * looking up the site's onboarding case again and requiring named services to be complete. The
 * Tapin types below carry shipping settings and shipment data.
 */
namespace ElsaNix.Web.API.Platform;

using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using ElsaNix.Web.Domain.Tenancy;

public sealed class StorefrontSettings(IOptionsMonitor<StorefrontOptions> options,
    IOptionsMonitor<TenancyOptions> tenancy, ITenantAccessor tenants, PlatformData data,
    PlatformOnboarding onboarding)
{
    internal const string WorkerBypass = "ngsw-bypass";
    public const int ProductLimit = 850;
    /// <summary>
    /// A branch id on the current onboarding case takes precedence over the configured shop list,
    /// so a recorded id of 0 disables the pilot even for a listed shop. The list applies only when
    /// there is no case or it has no id.
    /// </summary>
    public bool OrderPilotEnabled(string shop)
        => tenants.IsCloud && (onboarding.CurrentCase(shop)?.OrderPilotBranchId is int id
            ? id > 0
            : options.CurrentValue.OrderPilotShops.Contains(shop, StringComparer.Ordinal));
    /// <summary>
    /// Simulation needs an existing site that is still unpublished. If Find returns null, the
    /// property pattern fails and the result is false.
    /// </summary>
    public bool PaymentSimulationEnabled(string shop)
        => tenants.IsCloud && options.CurrentValue.PaymentSimulationShops.Contains(shop, StringComparer.Ordinal)
            && Find(shop) is { Published: false };
    public bool GatewayApproved(StorefrontSite site)
    {
        if (!site.OrderGatewayApproved || !string.Equals(site.OrderGatewayDomain, site.Host, StringComparison.OrdinalIgnoreCase)
            || site.DomainVerifiedUntil <= DateTimeOffset.UtcNow
            || data.Onboarding().SingleOrDefault(x => x.Id == site.CaseId) is not { } item)
            return false;
        // A production gateway requires a paid subscription term.
        return (site.OrderGatewaySandbox
            || item.Quotes.Any(q => !q.Simulated && q.AddOnUntilUtc > DateTime.UtcNow))
            && new[] { "domain", "enamad", "tax", "gateway" }.All(service => Complete(item, service));
    }
    public bool PublicOrdersApproved(StorefrontSite site)
    {
        if (!site.PublicOrdersEnabled || site.OrderPilotBranchId <= 0 || !Public(site))
            return false;
        // Orders need one payment route: either a production gateway, or manual payment with
        // non-blank instructions.
        bool automatic = GatewayApproved(site) && !site.OrderGatewaySandbox;
        bool preview = site.OrderPilotManualPaymentApproved
            && !string.IsNullOrWhiteSpace(site.OrderPilotPaymentInstructions);
        if (!automatic && !preview)
            return false;
        if (data.Onboarding().SingleOrDefault(x => x.Id == site.CaseId) is not { } item
            || !item.Quotes.Any(q => !q.Simulated && q.AddOnUntilUtc > DateTime.UtcNow))
            return false;
        // The case must have accepted exactly the current seller terms version. If no terms are
        // published, orders stay unapproved.
        return onboarding.SellerTerms is { } terms && item.SellerTermsVersion == terms
            && Complete(item, "tax");
    }
    /// <summary>
    /// Accepts exactly 64 hex characters in either case.
    /// </summary>
    public static bool IsPreviewKey(string? key)
        => key is { Length: 64 } && key.All(Uri.IsHexDigit);
    public static bool IsStorePath(PathString path)
        => path.StartsWithSegments("/store", StringComparison.OrdinalIgnoreCase);
    public bool IsConfiguredHost(string host) => tenants.IsCloud
        && options.CurrentValue.Sites.Values.Any(site => string.Equals(site.Host, host, StringComparison.OrdinalIgnoreCase));
    public string? ShopFor(string host)
    {
        if (!tenants.IsCloud)
            return null;
        var sites = options.CurrentValue.Sites;
        // Taking two matches is enough to tell a unique host from an ambiguous one.
        var matches = sites.Where(x => string.Equals(x.Value.Host, host, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        string baseDomain = tenancy.CurrentValue.BaseDomain?.Trim().Trim('.') ?? "";
        string? tenant = TenantIds.FromHost(host, baseDomain);
        // An unconfigured host falls back to the tenant id taken from the host name. That fallback
        // is refused when the tenant has a configured site, so such a site is reachable only
        // through its configured host.
        if (matches.Length == 0)
            return tenant is not null && !sites.ContainsKey(tenant)
                && tenants.Settings(tenant) is { Disabled: false } ? tenant : null;
        if (matches.Length != 1)
            return null; // Ambiguous host configuration; refuse rather than guess.
        var (shop, site) = matches[0];
        bool shared = baseDomain is { Length: > 0 }
            && (host.Equals(baseDomain, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + baseDomain, StringComparison.OrdinalIgnoreCase));
        // On the shared base domain, a configured host must be that shop's own subdomain, so shop
        // "b" cannot claim a host whose derived tenant is "a".
        if (shared && tenant != shop)
            return null;
        // The configured host must be a DNS name containing a dot, and the shop must be enabled.
        return TenantIds.IsValid(shop) && Uri.CheckHostName(site.Host) == UriHostNameType.Dns
            && site.Host.Contains('.') && tenants.Settings(shop) is { Disabled: false }
            ? shop : null;
    }
    public StorefrontSite? Find(string shop, string? ownerCaseId = null)
    {
        if (!tenants.IsCloud || !onboarding.Ready || onboarding.CurrentCase(shop) is not { Channel: "web" } item
            || ownerCaseId is not null && ownerCaseId != item.Id)
            return null;
        if (options.CurrentValue.Sites.TryGetValue(shop, out var configured))
        {
            // The round trip through ShopFor rejects configured hosts that would not resolve back
            // to this shop. The product list must hold at most 850 positive ids.
            if (configured.CaseId != item.Id || ShopFor(configured.Host) != shop
                || configured.ProductIds.Length > ProductLimit
                || !configured.ProductIds.All(id => id > 0))
                return null;
            return configured.WithPilotSettings(item.OrderPilotBranchId,
                item.OrderPilotFixedDeliveryCharge, item.OrderPilotDeliveryConfigured);
        }
        // With no configured site, the default host is the shop's subdomain of the base domain,
        // and it must also resolve back to the shop.
        string host = shop + "." + tenancy.CurrentValue.BaseDomain?.Trim().Trim('.');
        if (ShopFor(host) != shop)
            return null;
        return new StorefrontSite
        {
            Host = host,
            CaseId = item.Id,
            Name = shop,
            AutomaticPreview = true,
            OrderPilotBranchId = item.OrderPilotBranchId ?? 0,
            OrderPilotFixedDeliveryCharge = item.OrderPilotFixedDeliveryCharge,
            PreviewKey = data.StorefrontPreviewKey(item.Id, DateTimeOffset.UtcNow,
                ownerCaseId is not null)
        };
    }
    public bool Public(StorefrontSite site)
    {
        if (!site.Published || !site.IdentityApproved || !site.ActivityApproved
            || !site.HasPolicies || site.DomainVerifiedUntil <= DateTimeOffset.UtcNow
            || data.Onboarding().SingleOrDefault(x => x.Id == site.CaseId) is not { } item)
            return false;
        return Complete(item, "domain") && Complete(item, "enamad");
    }
    /// <summary>
    /// Both keys are checked for shape first, so FixedTimeEquals compares two 64-byte arrays.
    /// </summary>
    public static bool Preview(StorefrontSite site, string key) => IsPreviewKey(site.PreviewKey) && IsPreviewKey(key)
        && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(site.PreviewKey), Encoding.ASCII.GetBytes(key));
    public string? ImagePath(string shop, int id, bool category = false)
    {
        string? root = options.CurrentValue.ImageDirectory;
        // Returns null unless a fully qualified root is configured. Category id 7 maps to
        // root/shop/category-7.image.
        return string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root)
            ? null
            : Path.Combine(root, shop, category ? $"category-{id}.image" : $"{id}.image");
    }
    private static bool Complete(OnboardingCase item, string service)
        => item.Services.TryGetValue(service, out var check) && check.Execution == "complete";
}

public sealed class TapinShopSettings
{
    public bool Approved { get; set; }
    public Guid ShopId { get; set; }
    public int BoxId { get; set; }
    /// <summary>
    /// OrderType and AuthScheme keep these defaults unless configuration sets them.
    /// </summary>
    public int OrderType { get; set; } = 1;
    public string AuthScheme { get; set; } = "JWT";
}

internal sealed record TapinShipment(string Shop, string CaseId, Guid OrderId,
    decimal AmountRial, DateTimeOffset CreatedUtc, long? ProviderId = null,
    string? Barcode = null);

public sealed record TapinParcel(string FirstName, string LastName, string PostalCode,
    int ProvinceCode, int CityCode, int PackageGrams, int[] ItemGrams,
    decimal? ConfirmedRial);
