using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Domain.Tenancy;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace ElsaNix.Web.API.Platform;

/// <summary>
/// The catalogue's buyer-facing half: resolves a storefront host to its shop's identity, and nothing
/// more.
/// </summary>
[ApiController]
[AllowAnonymous]
[AlwaysAvailable]
[Route("api/platform/buyer/storefronts")]
[EnableRateLimiting("StorefrontOrderPilot")]
[ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
public sealed class BuyerStorefrontController : ControllerBase
{
    private readonly StorefrontSettings _storefronts;

    public BuyerStorefrontController(StorefrontSettings storefronts)
    {
        _storefronts = storefronts;
    }

    /// <summary>Which shop a storefront host points at.</summary>
    [HttpGet]
    public IActionResult ResolveHost([FromQuery] string host)
    {
        // A non-DNS host can't be a storefront (and must not reach the shop list as a weird key).
        var shop = Uri.CheckHostName(host) == UriHostNameType.Dns ? _storefronts.ShopFor(host) : null;
        // Goes through Find, so the platform marker and public checks still apply: a resolved host
        // whose shop isn't public gives 404. A missing or empty host isn't DNS and gives 404 too.
        return shop is null ? NotFound() : Find(shop);
    }

    /// <summary>
    /// A shop's catalogue identity (its key, name and URL), found by its key — only for a shop that has a
    /// public catalogue.
    /// </summary>
    [HttpGet("{shop}")]
    public IActionResult Find(string shop)
    {
        // Only a request the platform marked for a shop is answered; any other gets a 404.
        var site = HttpContext.Items.ContainsKey("ElsaNix.PlatformRequest")
            && TenantIds.IsValid(shop) ? _storefronts.Find(shop) : null;
        // Unknown and non-public shops both give a bare 404, so the two can't be told apart; the
        // code returned is the key as requested.
        return site is not null && _storefronts.Public(site)
            ? Ok(new { code = shop, name = site.Name, url = site.Url })
            : NotFound();
    }
}
