/*
 * Tests how a shop handles storefront orders through the POS online-order endpoints on a
 * StoreHost. It covers status changes and how reservations and stock follow them, a manual
 * bank-confirmed payment, expiry by the background service, and booking a courier parcel and then
 * texting the buyer. StoreHost.StockAsync returns one tuple per product, read here as product,
 * on-hand quantity and reserved quantity. Every test starts from OpenAsync's milk with 5 in stock.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ElsaNix.Web.API.Platform;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Infrastructure.DbContexts;
using ElsaNix.Web.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using static ElsaNix.Web.Tests.Api.CatalogTests;

namespace ElsaNix.Web.Tests.Api;

public class OnlineOrderTests
{
    /// <summary>
    /// Posts a status change and returns only the response status, since the tests assert on status
    /// codes.
    /// </summary>
    private static async Task<HttpStatusCode> StatusAsync(HttpClient admin, Guid id, string status, string? reference = null,
        decimal? amount = null, bool bankConfirmed = false) =>
        (await admin.PostAsJsonAsync($"/api/POS/online-orders/{id}/status", new { status, reference, amount, bankConfirmed })).StatusCode;

    /// <summary>The shop's admin, its product milk with 5 in stock, and a buyer in its storefront.</summary>
    private static async Task<(HttpClient Admin, int Milk, HttpClient Buyer)> OpenAsync(StoreHost host)
    {
        var admin = await host.ShopAdminAsync();
        return (admin, await AddProductAsync(admin, "شیر", "6260000000012", 5), await host.BuyerAsync());
    }

    /// <summary>An order placed and paid through the pilot's simulated gateway; returns its status link.</summary>
    internal static async Task<string> PaidAsync(HttpClient buyer, string delivery, params (int, int)[] lines)
    {
        // The simulated gateway answers with a redirect, and the returned link is the buyer's
        // order status page.
        var status = await StoreHost.PlaceAsync(buyer, delivery, lines);
        Assert.Equal(HttpStatusCode.Redirect, (await StoreHost.PressAsync(buyer, status, "simulate-payment", ("outcome", "success"))).StatusCode);
        return status;
    }

    [Fact]
    public async Task The_shop_cancels_ships_delivers_and_refunds_online_orders_and_their_reservations_follow()
    {
        await using var host = new StoreHost();
        var (admin, milk, buyer) = await OpenAsync(host);
        var dropped = StoreHost.OrderId(await StoreHost.PlaceAsync(buyer, "Pickup", (milk, 1)));
        var link = await PaidAsync(buyer, "Courier", (milk, 2));
        var kept = StoreHost.OrderId(link);

        var list = (await CallAsync(admin.GetAsync("/api/POS/online-orders?page=1"))).AsArray();
        // The later, paid order is listed before the earlier reserved one. Stock reads (milk, 3,
        // 1): the paid order's 2 have left the shelf and the unpaid order holds 1 in reserve.
        Assert.Equal(["paid", "reserved"], list.Select(o => (string)o!["status"]!));
        Assert.Equal((milk, 5 - 2, 1), Assert.Single(await host.StockAsync()));

        Assert.Equal(HttpStatusCode.NoContent, await StatusAsync(admin, dropped, "cancelled"));
        // Cancelling an order that is already cancelled answers 404.
        Assert.Equal(HttpStatusCode.NotFound, await StatusAsync(admin, dropped, "cancelled"));
        // An order left Requested (its stock short) holds no reservation; the shop cancels it and nothing is released.
        var unmet = StoreHost.OrderId(await StoreHost.PlaceAsync(buyer, "Pickup", (milk, 9)));
        // Nine is more than the five in stock, so this order stays Requested. Cancelling it
        // releases nothing, and stock still reads (milk, 3, 0).
        Assert.Equal(HttpStatusCode.NoContent, await StatusAsync(admin, unmet, "cancelled"));
        Assert.Equal(OnlineOrderStatus.Cancelled, (await host.OrderAsync(unmet)).Status);
        Assert.Equal((milk, 3, 0), Assert.Single(await host.StockAsync()));

        // Shipping needs a tracking code, and without one the change answers 404. The code given
        // is stored trimmed, as CR-1042.
        Assert.Equal(HttpStatusCode.NotFound, await StatusAsync(admin, kept, "shipped"));
        Assert.Equal(HttpStatusCode.NoContent, await StatusAsync(admin, kept, "shipped", " CR-1042 "));
        Assert.Equal(HttpStatusCode.NoContent, await StatusAsync(admin, kept, "delivered"));
        var order = await host.OrderAsync(kept);
        Assert.Equal((OnlineOrderStatus.Delivered, "CR-1042"), (order.Status, order.TrackingCode));
        Assert.Contains("درخواست تحویل شد", await buyer.GetStringAsync(link));

        // refundPending needs an amount, and 0 is accepted; stock stays at (milk, 3, 0).
        Assert.Equal(HttpStatusCode.NotFound, await StatusAsync(admin, kept, "refundPending"));
        Assert.Equal(HttpStatusCode.NoContent, await StatusAsync(admin, kept, "refundPending", amount: 0));
        Assert.Equal(OnlineOrderStatus.RefundPending, (await host.OrderAsync(kept)).Status);
        Assert.Equal((milk, 3, 0), Assert.Single(await host.StockAsync()));

        // These answer 400: reserved as a target, a 12-character reference when marking paid, a
        // 51-character tracking code, and page 0.
        Assert.Equal(HttpStatusCode.BadRequest, await StatusAsync(admin, kept, "reserved"));
        Assert.Equal(HttpStatusCode.BadRequest, await StatusAsync(admin, kept, "paid", new string('7', 12)));
        Assert.Equal(HttpStatusCode.BadRequest, await StatusAsync(admin, kept, "shipped", new string('7', 51)));
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("/api/POS/online-orders?page=0")).StatusCode);
    }

    [Fact]
    public async Task A_reserved_order_the_shop_marks_paid_by_hand_after_its_bank_confirms_becomes_paid_with_its_invoice()
    {
        await using var host = new StoreHost();
        var (admin, milk, buyer) = await OpenAsync(host);
        var id = StoreHost.OrderId(await StoreHost.PlaceAsync(buyer, "Pickup", (milk, 2)));
        // Manual payment approval is switched on for this shop on the options' current value
        // before the order is marked paid by hand.
        host.Services.GetRequiredService<IOptionsMonitor<StorefrontOptions>>().CurrentValue.Sites[StoreHost.Shop].OrderPilotManualPaymentApproved = true;

        // Marking the order paid with a bank reference and bankConfirmed makes it Paid and creates
        // its invoice. The invoice's payable equals the order total and its first payment carries
        // the reference. The reservation of 2 becomes a sale, leaving (milk, 3, 0).
        Assert.Equal(HttpStatusCode.NoContent, await StatusAsync(admin, id, "paid", "884412", bankConfirmed: true));
        var order = await host.OrderAsync(id);
        Assert.Equal((OnlineOrderStatus.Paid, "884412"), (order.Status, order.GatewayReference));
        var invoice = (await CallAsync(admin.GetAsync($"/api/Invoice/{order.InvoiceId}")))["result"]!;
        Assert.Equal((order.Total, "884412"), ((decimal)invoice["payable"]!, (string?)invoice["payments"]![0]!["reference"]));
        Assert.Equal((milk, 3, 0), Assert.Single(await host.StockAsync()));
    }

    [Fact]
    public async Task An_unpaid_order_expires_once_its_reservation_time_has_passed_and_gives_its_stock_back()
    {
        await using var host = new StoreHost();
        var (admin, milk, buyer) = await OpenAsync(host);
        var lapsed = StoreHost.OrderId(await StoreHost.PlaceAsync(buyer, "Pickup", (milk, 2)));
        var waiting = StoreHost.OrderId(await StoreHost.PlaceAsync(buyer, "Pickup", (milk, 1)));
        await host.InShopAsync(async services =>
        {
            // Only the first order's expiry is moved a minute into the past, through the shop's
            // own database context.
            var db = services.GetRequiredService<ApplicationDbContext>();
            (await db.Set<OnlineOrderRequest>().SingleAsync(o => o.Id == lapsed)).ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(-1);
            return await db.SaveChangesAsync();
        });

        // The expiry service passes over the shops once a minute.
        for (var i = 0; i < 90 && (await host.OrderAsync(lapsed)).Status != OnlineOrderStatus.Expired; i++)
            await Task.Delay(1000);
        // The polling allows up to 90 one-second waits. The lapsed order's 2 return to stock while
        // the waiting order keeps its 1, so stock reads (milk, 5, 1).
        Assert.Equal(OnlineOrderStatus.Expired, (await host.OrderAsync(lapsed)).Status);
        Assert.Equal(OnlineOrderStatus.Reserved, (await host.OrderAsync(waiting)).Status);
        Assert.Equal((milk, 5, 1), Assert.Single(await host.StockAsync()));
    }

    [Fact]
    public async Task A_published_shop_books_a_tapin_parcel_ships_with_its_barcode_and_texts_the_buyer_once()
    {
        await using var host = new StoreHost();
        var (admin, milk, buyer) = await OpenAsync(host);
        var order = StoreHost.OrderId(await PaidAsync(buyer, "Courier", (milk, 2)));
        host.Publish();
        // The parcel is an anonymous object, so later calls copy it with `with` to set
        // confirmedRial.
        var parcel = new { firstName = "علی", lastName = "رضایی", postalCode = "1234567890", provinceCode = 1, cityCode = 1, packageGrams = 500, itemGrams = new[] { 400 }, confirmedRial = (decimal?)null };

        Assert.True((bool)(await CallAsync(admin.GetAsync("/api/POS/online-orders/delivery")))["tapin"]!);
        // Sending a text before the order has shipped answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync($"/api/POS/online-orders/{order}/delivery/sms", null)).StatusCode);
        var price = (decimal)(await CallAsync(admin.PostAsJsonAsync($"/api/POS/online-orders/{order}/delivery/tapin/quote", parcel)))["amountRial"]!;
        // The quote is 200,000 + 60,000 × 2 = 320,000 rial.
        Assert.Equal(200_000 + 60_000 * 2, price);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync($"/api/POS/online-orders/{order}/delivery/tapin/book", parcel)).StatusCode);
        // Creating the parcel needs the quoted price sent back as confirmedRial, so the call
        // without it is refused. With it a barcode comes back, and a second create for the same
        // order is refused.
        await CallAsync(admin.PostAsJsonAsync($"/api/POS/online-orders/{order}/delivery/tapin/create", parcel), HttpStatusCode.BadRequest);
        var booked = await CallAsync(admin.PostAsJsonAsync($"/api/POS/online-orders/{order}/delivery/tapin/create", parcel with { confirmedRial = price }));
        var barcode = (string)booked["barcode"]!;
        await CallAsync(admin.PostAsJsonAsync($"/api/POS/online-orders/{order}/delivery/tapin/create", parcel with { confirmedRial = price }), HttpStatusCode.BadRequest);
        // The booked parcel tracks as registered, and its label HTML carries the barcode.
        Assert.Equal("registered", (string)(await CallAsync(admin.GetAsync($"/api/POS/online-orders/{order}/delivery/tapin/track")))["status"]!);
        Assert.Contains(barcode, (string)(await CallAsync(admin.GetAsync($"/api/POS/online-orders/{order}/delivery/tapin/label")))["html"]!);

        Assert.Equal(HttpStatusCode.NoContent, await StatusAsync(admin, order, "shipped", barcode));
        // After the order ships with the barcode as its tracking code, the first text is sent and
        // a second reports duplicate. The outside service holds exactly one SMS whose token is the
        // barcode, and usage counts 1.
        Assert.Equal("sent", (string)(await CallAsync(admin.PostAsync($"/api/POS/online-orders/{order}/delivery/sms", null)))["status"]!);
        Assert.Equal("duplicate", (string)(await CallAsync(admin.PostAsync($"/api/POS/online-orders/{order}/delivery/sms", null)))["status"]!);
        var text = Assert.Single((await OutsideServices.Client.GetFromJsonAsync<JsonArray>(OutsideServices.Url + "/test/sms"))!,
            m => (string)m!["tokens"]!["token"]! == barcode)!;
        // The text goes out with the shop's own SMS key and the order-shipped template.
        Assert.Equal(("shop1-sms-key", "09121234567", "order-shipped"), ((string)text["key"]!, (string)text["receptor"]!, (string)text["template"]!));
        Assert.Equal(1, (int)(await CallAsync(admin.GetAsync("/api/POS/online-orders/delivery")))["report"]!["sms"]!["usage"]!);
    }
}
