/*
 * Builds a Zarinpal payment gateway for one shop's storefront, or returns null when the site is
 * published in sandbox mode, lacks gateway approval, or has a missing, unparsable or
 * platform-owned merchant ID. Each call creates a new gateway with fixed options.
 */
using ElsaNix.Web.Domain.Payments;
using ElsaNix.Web.Infrastructure.Payments;
using Microsoft.Extensions.Options;
namespace ElsaNix.Web.API.Platform;
public sealed class StorefrontGateway(StorefrontSettings storefront, IConfiguration configuration, IHttpClientFactory clients)
{ public IPaymentGateway? For(string shop, StorefrontSite site) { if (site.Published && site.OrderGatewaySandbox || !storefront.GatewayApproved(site)) return null; var merchantText = configuration[$"StorefrontMerchants:{shop}"]; if (!Guid.TryParse(merchantText, out var shopMerchant)) return null;
  // Rejects a shop merchant ID that equals the platform's own payment merchant.
  if (Guid.TryParse(configuration["Payments:Zarinpal:MerchantId"], out var management) && shopMerchant == management) return null;
  // Sandbox can only be true here for unpublished sites, since published sandbox sites returned
  // null above.
  var settings = new PaymentOptions { Zarinpal = new ZarinpalOptions { MerchantId = shopMerchant.ToString("D"), Sandbox = site.OrderGatewaySandbox, BaseUrl = configuration["Payments:Zarinpal:BaseUrl"] } };
  // MerchantOptions hands the gateway these settings as an options monitor that never changes.
  return new ZarinpalGateway(clients.CreateClient("StorefrontGateway"), new MerchantOptions(settings)); }
 /// <summary>
 /// Fixed options for one gateway instance. Change listeners are never called.
 /// </summary>
 sealed class MerchantOptions(PaymentOptions settings) : IOptionsMonitor<PaymentOptions> { public PaymentOptions CurrentValue => settings; public PaymentOptions Get(string? name) => settings; public IDisposable? OnChange(Action<PaymentOptions, string?> listener) => null; }
}
