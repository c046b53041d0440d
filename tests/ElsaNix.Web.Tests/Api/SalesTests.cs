/*
 * Exercises the sales side of the shop through its HTTP API, and straight through repositories and
 * the POS facade where a rule sits below the API. It covers server-side pricing and idempotent POS
 * sales, spreading of invoice discounts and tax, invoice lookup and PDF receipts, partial returns
 * and voids, stock reservation under concurrent sales, return costing, and invoice numbering per
 * seller and branch. Each test builds its own ShopHost, or a FontHost when a receipt is rendered,
 * with an admin client. Ok and Refused unwrap the response envelope, while ProductAsync and
 * StockAsync add a product and read its inventory count back.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Storage;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Repositories.Inventory;
using ElsaNix.Web.Domain.Repositories.Sales;
using ElsaNix.Web.Domain.Time;
using ElsaNix.Web.Infrastructure.DbContexts;
using ElsaNix.Web.Tests.Support;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaNix.Web.Tests.Api;

/// <summary>POS sale, sales invoice, lookup and receipt, return and void (S15-S18), on seller 1 / branch 1 of the seed.</summary>
public class SalesTests
{
    /// <summary>
    /// Invoice numbers embed the business year, for example S-{Year}-B1-000001 for the first sale
    /// of branch 1.
    /// </summary>
    private static readonly int Year = BusinessClock.Today.Year;

    /// <summary>The shop with a font file in its web root under the first name of ReceiptStorageOptions.PersianFontFiles.</summary>
    private sealed class FontHost : ShopHost
    {
        /// <summary>
        /// The base configuration runs first, and PostConfigure then sets the receipt options' web
        /// root after every other configuration of them.
        /// </summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            // The folder is keyed by process id and the host's database name, so separate hosts
            // get separate web roots.
            var root = Path.Combine(Path.GetTempPath(), "elsanix-tests-" + Environment.ProcessId, Database + "-wwwroot");
            Directory.CreateDirectory(Path.Combine(root, "Fonts"));
            // Copies a font from the machine's system font folder under the expected file name,
            // overwriting so the copy can repeat. The receipt test then checks that the PDF embeds
            // DejaVu Sans Mono, which shows this file was read.
            File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf", Path.Combine(root, "Fonts", "Vazirmatn-Regular.ttf"), true);
            builder.ConfigureServices(services => services.PostConfigure<ReceiptStorageOptions>(o => o.WebRootPath = root));
        }
    }

    [Fact]
    public async Task A_barcode_sale_at_the_POS_is_priced_by_the_server_numbered_and_takes_the_stock()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        // Seller 1 gets 9% tax, 1% duty and a 10% cashier discount cap, and the POS settings
        // endpoint then reports the tax.
        await Ok(admin.PutAsJsonAsync("/api/Org/Seller/1/sale-settings", new { taxPercent = 9, dutyPercent = 1, cashierMaxDiscountPercent = 10 }));
        var milk = await ProductAsync(admin, "Milk", "6260000000012", 350000, 10);
        Assert.Equal(9m, (decimal)(await Ok(admin.GetAsync("/api/POS/settings")))!["taxPercent"]!);

        // The client's unit price is ignored: 2 x 350000 + 9% tax + 1% duty.
        var sale = new { clientInvoiceId = Guid.NewGuid(), items = new[] { new { barcode = "6260000000012", qty = 2, unitPrice = 1m } }, payments = new[] { new { method = 1, amount = 770000m } } };
        // 2 × 350,000 = 700,000, plus 63,000 tax and 7,000 duty, gives 770,000, which the single
        // cash payment matches.
        var id = (int)(await Ok(admin.PostAsJsonAsync("/api/POS/sale", sale)))!;
        Assert.Equal(8, await StockAsync(admin, milk));
        // The same sale sent again (its answer lost) gives the same invoice and takes no more stock.
        Assert.Equal(id, (int)(await Ok(admin.PostAsJsonAsync("/api/POS/sale", sale)))!);
        Assert.Equal(8, await StockAsync(admin, milk));
        var invoice = await Ok(admin.GetAsync($"/api/Invoice/{id}"));
        // This is the first invoice of seller 1, branch 1, so its sequence starts at 000001.
        Assert.Equal($"S-{Year}-B1-000001", (string)invoice!["invoiceNo"]!);
        Assert.Equal(770000m, (decimal)invoice["payable"]!);

        // Nine exceeds the 8 left, so the sale is refused. Neither this request nor the unknown
        // barcode below changes the stock.
        await Refused(admin.PostAsJsonAsync("/api/POS/sale", new { items = new[] { new { barcode = "6260000000012", qty = 9 } } }), "موجودی کالا 'Milk' کافی نیست");
        await Refused(admin.PostAsJsonAsync("/api/POS/sale", new { items = new[] { new { barcode = "999", qty = 1 } } }), "کالا با بارکد '999' یافت نشد");
        Assert.Equal(8, await StockAsync(admin, milk));
    }

    [Fact]
    public async Task A_sales_invoice_spreads_discounts_and_tax_over_its_items_and_takes_several_payments()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        await Ok(admin.PutAsJsonAsync("/api/Org/Seller/1/sale-settings", new { taxPercent = 9, dutyPercent = 1, cashierMaxDiscountPercent = 10 }));
        var milk = await ProductAsync(admin, "Milk", "6260000000012", 350000, 10);
        var bread = await ProductAsync(admin, "Bread", "6260000000029", 50000, 20, taxExempt: true);
        var cheese = await ProductAsync(admin, "Cheese", "6260000000036", 120000, 3);
        // A blank name makes the default (cash) customer, who can't buy on account.
        var cash = (int)(await Ok(admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "" })))!;
        var sara = (int)(await Ok(admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "Sara Karimi", mobile = "09120000001" })))!;

        // Builds the same three-line invoice for any customer, varying only the credit payment
        // that has to balance the total.
        object Invoice(int customer, decimal credit) => new
        {
            customerId = customer, discount = 20000m,
            items = new[] { new { productId = milk, qty = 2, discount = 10000m }, new { productId = bread, qty = 3, discount = 0m }, new { productId = cheese, qty = 1, discount = 0m } },
            payments = new object[] { new { method = 1, amount = 500000m }, new { method = 2, amount = 300000m, reference = "TRK123" }, new { method = 3, amount = credit } }
        };
        // Even the right total is refused for the cash customer, because part of it is paid on
        // credit (method 3).
        await Refused(admin.PostAsJsonAsync("/api/Invoice/add", Invoice(cash, 219312)), "فروش نسیه فقط برای مشتری مشخص (نه مشتری نقدی) ممکن است");
        // One short of the total is refused, because payments must equal the payable amount
        // exactly.
        await Refused(admin.PostAsJsonAsync("/api/Invoice/add", Invoice(sara, 219311)), "جمع پرداخت‌ها (1,019,311) با مبلغ قابل پرداخت فاکتور (1,019,312) برابر نیست");

        // 960000 after line discounts; the 20000 is spread 14375 / 3125 / 2500; bread is tax exempt.
        var id = (int)(await Ok(admin.PostAsJsonAsync("/api/Invoice/add", Invoice(sara, 219312))))!;
        var invoice = (await Ok(admin.GetAsync($"/api/Invoice/{id}")))!;
        Assert.Equal($"S-{Year}-B1-000001", (string)invoice["invoiceNo"]!);
        // Milk nets 690,000 − 14,375 = 675,625 and cheese 117,500. 9% of these gives 60,806 (from
        // 60,806.25) and 10,575, a total of 71,381. 1% duty on the same 793,125 is 7,931. The
        // total is 940,000 + 71,381 + 7,931 = 1,019,312.
        Assert.Equal([71381m, 7931m, 1019312m], new[] { "taxAmount", "dutyAmount", "payable" }.Select(k => (decimal)invoice[k]!));
        // Bread is exempt, so its tax is 0, and it is also left out of the duty base.
        Assert.Equal([60806m, 0m, 10575m], invoice["items"]!.AsArray().Select(i => (decimal)i!["taxAmount"]!));
        Assert.Equal([1, 2, 3], invoice["payments"]!.AsArray().Select(p => (int)p!["method"]!));
        // Stock drops by each line's quantity: 10 − 2, 20 − 3 and 3 − 1.
        Assert.Equal(new[] { 8, 17, 2 }, new[] { await StockAsync(admin, milk), await StockAsync(admin, bread), await StockAsync(admin, cheese) });
    }

    [Fact]
    public async Task An_invoice_is_found_by_id_number_and_day_and_prints_a_receipt_with_its_QR_code()
    {
        await using var host = new FontHost();
        var admin = await host.AdminAsync();
        await ProductAsync(admin, "Milk", "6260000000012", 350000, 10);
        // A POS sale with no payments listed still succeeds, and the invoice is then found by id,
        // by number and by day.
        var id = (int)(await Ok(admin.PostAsJsonAsync("/api/POS/sale", new { items = new[] { new { barcode = "6260000000012", qty = 1 } } })))!;
        var no = (string)(await Ok(admin.GetAsync($"/api/Invoice/{id}")))!["invoiceNo"]!;

        Assert.Equal(id, (int)(await Ok(admin.GetAsync($"/api/Invoice/by-no?no={no}")))!["id"]!);
        // A blank number (%20 is a space) is refused as invalid, while a well-formed number that
        // matches nothing gets 404.
        await Refused(admin.GetAsync("/api/Invoice/by-no?no=%20"), "شماره فاکتور نامعتبر است");
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/Invoice/by-no?no=S-1-B1-000009")).StatusCode);
        var today = BusinessClock.Today;
        // Without a date the daily list uses today. Yesterday has no invoices, and the last sale
        // day before tomorrow is today.
        Assert.Equal([id], (await Ok(admin.GetAsync("/api/Invoice/daily")))!.AsArray().Select(i => (int)i!["id"]!));
        Assert.Empty((await Ok(admin.GetAsync($"/api/Invoice/daily?date={today.AddDays(-1):yyyy-MM-dd}")))!.AsArray());
        Assert.Equal($"{today:yyyy-MM-dd}", (string)(await Ok(admin.GetAsync($"/api/Invoice/last-sale-day?before={today.AddDays(1):yyyy-MM-dd}")))!);

        var receipt = await admin.GetAsync($"/api/Invoice/{id}/receipt.pdf");
        Assert.Equal("application/pdf", receipt.Content.Headers.ContentType!.MediaType);
        Assert.Equal($"Invoice_{no}.pdf", receipt.Content.Headers.ContentDisposition!.FileName);
        var bytes = await receipt.Content.ReadAsByteArrayAsync();
        // Latin-1 maps every byte to one character, so positions in the string equal byte offsets,
        // which the stream slicing below depends on.
        var pdf = Encoding.Latin1.GetString(bytes);
        Assert.StartsWith("%PDF", pdf);
        Assert.Contains("/Subtype/Image", pdf); // the QR code
        Assert.Contains("+DejaVu#20Sans#20Mono", pdf); // the web root's font file, not the machine's font
        // The page's words, shown one by one in its (deflated) content stream: the seeded seller's and branch's names head it.
        var content = Regex.Match(pdf, @"/Length (\d+)/Filter/FlateDecode>>\nstream\n");
        // The captured /Length gives the compressed byte count, and those bytes right after the
        // stream keyword are inflated with ZLibStream.
        var text = new StreamReader(new ZLibStream(new MemoryStream(bytes, content.Index + content.Length, int.Parse(content.Groups[1].Value)), CompressionMode.Decompress), Encoding.Latin1).ReadToEnd();
        // Joining the strings of every Tj operator rebuilds the page's text in the order it is
        // drawn.
        Assert.StartsWith("Default SellerMain Branch", string.Concat(Regex.Matches(text, @"\((.*?)\) Tj").Select(m => m.Groups[1].Value)));
        // A receipt for an invoice id that doesn't exist gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/Invoice/99/receipt.pdf")).StatusCode);
    }

    [Fact]
    public async Task Part_of_a_sale_is_returned_to_stock_and_voiding_takes_back_the_rest_once()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        var milk = await ProductAsync(admin, "Milk", "6260000000012", 100000, 10);
        var bread = await ProductAsync(admin, "Bread", "6260000000029", 50000, 20);
        var id = (int)(await Ok(admin.PostAsJsonAsync("/api/POS/sale", new { items = new[] { new { barcode = "6260000000012", qty = 3 }, new { barcode = "6260000000029", qty = 2 } } })))!;
        // Line ids come in invoice order, so items[0] is milk and items[1] is bread.
        var items = (await Ok(admin.GetAsync($"/api/Invoice/{id}")))!["items"]!.AsArray().Select(i => (int)i!["id"]!).ToArray();

        // Refund method 4 is outside the allowed cash, card or credit, so the return is refused.
        await Refused(admin.PostAsJsonAsync($"/api/Invoice/{id}/return", new { refundMethod = 4, items = new[] { new { invoiceItemId = items[0], qty = 1 } } }), "روش بازپرداخت نامعتبر است (نقد، کارت یا نسیه)");
        // Two entries for one line are added up before the remaining quantity is checked.
        await Refused(admin.PostAsJsonAsync($"/api/Invoice/{id}/return", new { items = new[] { new { invoiceItemId = items[0], qty = 2 }, new { invoiceItemId = items[0], qty = 2 } } }), "تعداد برگشتی کالای 'Milk' بیشتر از باقی‌مانده‌ی آن (3) است");
        // One milk comes back with a cash refund, leaving milk at 10 − 3 + 1 = 8 and bread at 20 −
        // 2 = 18.
        var returnId = (int)(await Ok(admin.PostAsJsonAsync($"/api/Invoice/{id}/return", new { reason = "damaged", refundMethod = 1, items = new[] { new { invoiceItemId = items[0], qty = 1 } } })))!;
        Assert.Equal(new[] { 8, 18 }, new[] { await StockAsync(admin, milk), await StockAsync(admin, bread) });

        // Voiding takes back the remaining 2 milk and 2 bread, restoring stock to the starting 10
        // and 20.
        await Ok(admin.PostAsJsonAsync($"/api/Invoice/{id}/void", new { reason = "mistake" }));
        Assert.Equal(new[] { 10, 20 }, new[] { await StockAsync(admin, milk), await StockAsync(admin, bread) });
        var invoice = (await Ok(admin.GetAsync($"/api/Invoice/{id}")))!;
        Assert.True((bool)invoice["isVoided"]!);
        // The partial return plus the return made by the void together refund the whole payable
        // amount.
        Assert.Equal((decimal)invoice["payable"]!, (decimal)invoice["refundedAmount"]!);
        var returns = invoice["returns"]!.AsArray();
        Assert.Equal(returnId, (int)returns[0]!["id"]!);
        // Returns are numbered after their invoice with -R1 and -R2, and the void produced R2.
        Assert.Equal([$"S-{Year}-B1-000001-R1", $"S-{Year}-B1-000001-R2"], returns.Select(r => (string)r!["returnNo"]!));
        // An invoice that is already voided cannot be voided again.
        await Refused(admin.PostAsJsonAsync($"/api/Invoice/{id}/void", new { }), "این فاکتور باطل شده است");
    }

    [Fact]
    public async Task Stock_never_falls_below_what_is_reserved_returns_restock_at_their_cost_and_numbers_run_per_seller_and_branch()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        var milk = await ProductAsync(admin, "Milk", "6260000000012", 100000, 5);

        // Four tills sell 2 each of 5 at once: two sales go through, two are refused, none fails otherwise.
        var sales = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => admin.PostAsJsonAsync("/api/POS/sale", new { items = new[] { new { barcode = "6260000000012", qty = 2 } } })));
        // Order sorts the status codes, so the check ignores which request finished first. 5 − 2 −
        // 2 leaves 1 in stock.
        Assert.Equal([HttpStatusCode.OK, HttpStatusCode.OK, HttpStatusCode.BadRequest, HttpStatusCode.BadRequest], sales.Select(s => s.StatusCode).Order());
        Assert.Equal(1, await StockAsync(admin, milk));

        await using var scope = host.Scope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var products = scope.ServiceProvider.GetRequiredService<IProductRepository>();
        var invoices = scope.ServiceProvider.GetRequiredService<IInvoiceRepository>();
        // ExecuteUpdateAsync writes straight to the database, setting 10 units on hand with 3
        // reserved for online orders.
        await db.Stocks.Where(s => s.ProductId == milk).ExecuteUpdateAsync(s => s.SetProperty(x => x.Qty, 10).SetProperty(x => x.ReservedOnlineQty, 3));
        // 10 − 8 = 2 would fall below the 3 reserved, so the change is refused, while 10 − 7 = 3
        // just meets the reservation.
        Assert.False(await products.TryChangeStockAsync(milk, 1, -8));
        Assert.True(await products.TryChangeStockAsync(milk, 1, -7));
        Assert.Equal(3, await db.Stocks.Where(s => s.ProductId == milk).Select(s => s.Qty).SingleAsync());

        // 3 units at an average cost of 6, 3 more back at cost 2: (18 + 6) / 6 = 4; a line without cost keeps the average.
        await db.Products.Where(p => p.Id == milk).ExecuteUpdateAsync(s => s.SetProperty(x => x.PurchasePriceAvg, 6m));
        Assert.True(await products.ReturnStockAsync(milk, 1, 3, 2m));
        Assert.True(await products.ReturnStockAsync(milk, 1, 1, 0m));
        Assert.Equal(new { Avg = (decimal?)4m, Qty = 7 }, await db.Products.Where(p => p.Id == milk).Select(p => new { Avg = p.PurchasePriceAvg, Qty = p.Stocks.Sum(s => s.Qty) }).SingleAsync());
        await db.Products.Where(p => p.Id == milk).ExecuteUpdateAsync(s => s.SetProperty(x => x.IsDeleted, true));
        // Once the product is soft-deleted, returning stock to it is refused.
        Assert.False(await products.ReturnStockAsync(milk, 1, 1, 2m));

        // Two sales went through on seller 1, branch 1, so the next number there is 000003.
        Assert.Equal($"S-{Year}-B1-000003", await invoices.GetNextInvoiceNoAsync(1, 1));
        // Branch 2, and seller 2 below, each count from 000001 on their own.
        Assert.Equal($"S-{Year}-B2-000001", await invoices.GetNextInvoiceNoAsync(1, 2));
        Assert.Equal($"S-{Year}-B1-000001", await invoices.GetNextInvoiceNoAsync(2, 1));
        // Asking again gives 000004, so each call takes a number rather than only reading the next
        // one.
        Assert.Equal($"S-{Year}-B1-000004", await invoices.GetNextInvoiceNoAsync(1, 1));
    }

    [Fact]
    public async Task A_cashiers_discounts_stay_within_the_sellers_cap()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        await Ok(admin.PutAsJsonAsync("/api/Org/Seller/1/sale-settings", new { taxPercent = 0, dutyPercent = 0, cashierMaxDiscountPercent = 10 }));
        await ProductAsync(admin, "Milk", "6260000000012", 100000, 5);

        // The trial has no cashier role (DetailedRoles), so the till's facade is called with a cashier's scope.
        await using var scope = host.Scope();
        var pos = scope.ServiceProvider.GetRequiredService<IPOSFacade>();
        // DiscountLimited makes the cap apply to this scope, which points at seller 1, branch 1,
        // where the cap was set to 10%.
        var cashier = new RequestScopeModel { SellerId = 1, BranchId = 1, HomeSellerId = 1, HomeBranchId = 1, DiscountLimited = true, PriceLocked = true };
        Assert.Equal(10m, (await pos.GetSettingsAsync(cashier)).MaxDiscountPercent);
        // Two units at 100,000 with no tax or duty make a 200,000 invoice, whose 10% cap is
        // 20,000.
        PosSaleRequestDto Sale(decimal lineDiscount, decimal discount) => new() { Discount = discount, Items = [new() { Barcode = "6260000000012", Qty = 2, Discount = lineDiscount }] };
        // A 10,000 line discount plus a 10,001 invoice discount is 20,001, one over the cap, so
        // the facade throws.
        var error = await Assert.ThrowsAsync<ElsaNix.Web.Domain.Exceptions.DomainValidationException>(() => pos.CreateSaleAsync(Sale(10000, 10001), cashier));
        Assert.Equal("جمع تخفیف‌ها بیشتر از سقف مجاز صندوق‌دار (10٪ مبلغ فاکتور) است", error.Message);
        // Exactly 20,000 is allowed, so the cap is inclusive, and the sale returns a positive id.
        Assert.True(await pos.CreateSaleAsync(Sale(10000, 10000), cashier) > 0);
    }

    /// <summary>
    /// The purchase price is set to half the sale price.
    /// </summary>
    private static async Task<int> ProductAsync(HttpClient client, string name, string barcode, decimal price, int stock, bool taxExempt = false) =>
        (int)(await Ok(client.PostAsJsonAsync("/api/Product/add", new { name, barcode, price, purchasePrice = price / 2, taxExempt, inventoryCount = stock })))!;

    /// <summary>
    /// Reads inventoryCount from the first page of up to 50 products. Single throws if the product
    /// isn't on that page.
    /// </summary>
    private static async Task<int> StockAsync(HttpClient client, int productId) =>
        (int)(await Ok(client.GetAsync("/api/Product/all?page=1&pageSize=50")))!["items"]!.AsArray().Single(p => (int)p!["id"]! == productId)!["inventoryCount"]!;

    private static async Task<JsonNode?> Ok(Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        // Unlike AccountCalls.Ok, any 2xx status passes here.
        Assert.True(response.IsSuccessStatusCode, body);
        return JsonNode.Parse(body)!["result"];
    }

    private static async Task Refused(Task<HttpResponseMessage> request, string message)
    {
        var response = await request;
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        // The refusal text must match exactly.
        Assert.Equal(message, (string)(await ShopHost.Json(response))!["message"]!);
    }
}
