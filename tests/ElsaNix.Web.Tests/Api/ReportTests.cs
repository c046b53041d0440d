/*
 * Builds one shop day through the HTTP API as a shared fixture and checks that the sales,
 * purchase, finance, stock and Excel reports add it up. ShopDay's InitializeAsync runs once before
 * the tests of ReportTests. It posts settings, products, a purchase and its return, three sales,
 * two sale returns and a customer receipt, all on BusinessClock's today. The tests only read that
 * data, so their figures hold in any order. Gated reports are checked over HTTP for their refusal,
 * while their numbers are read through Below, which resolves a facade in a fresh service scope and
 * so skips the licence gate.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using ElsaNix.Web.Application.Dtos.Reports;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Time;
using ElsaNix.Web.Infrastructure.DbContexts;
using ElsaNix.Web.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaNix.Web.Tests.Api;

/// <summary>
/// One day of a shop, made through the program's own HTTP API: a purchase and a purchase return,
/// three sales (cash, card with discounts, credit), two sale returns and a customer receipt.
/// Tax 9% and duty 1%; bread is tax exempt.
/// </summary>
public sealed class ShopDay : IAsyncLifetime
{
    /// <summary>
    /// One host for the whole class; DisposeAsync releases it after the last test.
    /// </summary>
    public ShopHost Host { get; } = new();
    /// <summary>
    /// Set in InitializeAsync, before any test runs.
    /// </summary>
    public HttpClient Admin { get; private set; } = null!;

    /// <summary>The admin's scope: every seller and branch, home branch 1.</summary>
    public static readonly RequestScopeModel All = new() { HomeSellerId = 1, HomeBranchId = 1 };

    public async Task InitializeAsync()
    {
        Admin = await Host.AdminAsync();
        // Set first, since the sales below are priced by the server from these percentages.
        await Ok(Admin.PutAsJsonAsync("/api/Org/Seller/1/sale-settings", new { taxPercent = 9, dutyPercent = 1, cashierMaxDiscountPercent = 50 }));
        // Stock starts at zero, so the purchase below is the only source of stock; only bread has
        // its own minimum of 8, which the low-stock report uses.
        var milk = await Product("Milk", "1001", 350000, 300000, false, null);
        var bread = await Product("Bread", "1002", 100000, 60000, true, 8);
        var tea = await Product("Tea", "1003", 500000, 400000, false, null);
        var supplier = (int)(await Post("/api/Supplier/add", new { name = "Dairy Co" }))!;
        // 10 x 300000 + 14 x 60000 + 5 x 400000 = 5840000, paid in full by method 1.
        var purchase = (int)(await Post("/api/Purchase/add", new
        {
            supplierId = supplier, supplierInvoiceNo = "F-100", discount = 0, taxAmount = 0,
            items = new[] { new { productId = milk, qty = 10, unitPrice = 300000 }, new { productId = bread, qty = 14, unitPrice = 60000 }, new { productId = tea, qty = 5, unitPrice = 400000 } },
            payments = new[] { new { method = 1, amount = 5840000 } }
        }))!;
        // Added first so it becomes the default cash customer; Reza is then a named customer who
        // may buy on credit.
        await Post("/api/Customer/add", new { fullName = "Walk-in" });
        var customer = (int)(await Post("/api/Customer/add", new { fullName = "Reza", mobile = "09121112234" }))!;
        // Milk 3 x 350000 carries 9% tax and 1% duty (1050000 + 105000) and bread 5 x 100000 is
        // exempt, so 1655000 is paid by method 1.
        var cash = await Sale(null, 0, 1, 1655000, ("1001", 3, 0), ("1002", 5, 0));
        // Tea 2 x 500000 less 50000 on the line and 100000 on the invoice is 850000; plus 10% that
        // is 935000, paid by method 2.
        var card = await Sale(null, 100000, 2, 935000, ("1003", 2, 50000));
        // One exempt bread on credit (method 3), which needs the named customer.
        await Sale(customer, 0, 3, 100000, ("1002", 1, 0));
        // A receipt on the customer's account, counted in AccountTotals and not in the sales'
        // payment totals.
        await Post($"/api/Customer/{customer}/receive", new { method = 2, amount = 60000 });
        // One milk back from the cash sale: 350000 plus its 35000 of tax and duty, 385000, is
        // refunded by method 1.
        await Post($"/api/Invoice/{cash}/return", new { reason = "spoiled", refundMethod = 1, items = new[] { new { invoiceItemId = await ItemId(cash, milk), qty = 1 } } });
        // One tea back from the card sale at its discounted 425000 plus 42500 of tax and duty,
        // 467500, refunded by method 2.
        await Post($"/api/Invoice/{card}/return", new { reason = "broken", refundMethod = 2, items = new[] { new { invoiceItemId = await ItemId(card, tea), qty = 1 } } });
        // The purchase return names the purchase invoice's item id, so that id is read back from
        // the purchase.
        var bought = (await Ok(Admin.GetAsync($"/api/Purchase/{purchase}")))!["items"]!.AsArray().First(i => (int)i!["productId"]! == bread)!;
        // Two bread go back to the supplier, leaving 27 units bought for 5720000.
        await Post($"/api/Purchase/{purchase}/return", new { reason = "bad", refundMethod = 1, items = new[] { new { purchaseInvoiceItemId = (int)bought["id"]!, qty = 2 } } });
    }

    public async Task DisposeAsync() => await Host.DisposeAsync();

    /// <summary>
    /// Every product starts with no stock; the new id comes back as the result of the add call.
    /// </summary>
    private async Task<int> Product(string name, string barcode, int price, int purchasePrice, bool taxExempt, int? minStock) =>
        (int)(await Post("/api/Product/add", new { name, barcode, price, purchasePrice, taxExempt, minStock, inventoryCount = 0 }))!;

    /// <summary>
    /// Items are sold by barcode with a per-line discount; the single payment carries the method
    /// and amount given.
    /// </summary>
    private async Task<int> Sale(int? customerId, int discount, int method, int amount, params (string Barcode, int Qty, int Discount)[] items) =>
        (int)(await Post("/api/POS/sale", new
        {
            clientInvoiceId = Guid.NewGuid(), customerId, discount,
            items = items.Select(i => new { barcode = i.Barcode, qty = i.Qty, discount = i.Discount }),
            payments = new[] { new { method, amount } }
        }))!;

    /// <summary>
    /// Finds the invoice line of a product, needed because sale returns name invoice item ids, not
    /// products.
    /// </summary>
    private async Task<int> ItemId(int invoice, int product) =>
        (int)(await Ok(Admin.GetAsync($"/api/Invoice/{invoice}")))!["items"]!.AsArray().First(i => (int)i!["productId"]! == product)!["id"]!;

    private Task<JsonNode?> Post(string url, object body) => Ok(Admin.PostAsJsonAsync(url, body));

    /// <summary>
    /// Fails the test on any non-success status with the URL and body in the message, and otherwise
    /// gives back the response's result node.
    /// </summary>
    private static async Task<JsonNode?> Ok(Task<HttpResponseMessage> call)
    {
        var response = await call;
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{response.RequestMessage!.RequestUri}: {text}");
        return JsonNode.Parse(text)!["result"];
    }

    /// <summary>Calls a facade below the licence gate, in a scope of its own as a request has.</summary>
    public async Task<TResult> Below<TFacade, TResult>(Func<TFacade, Task<TResult>> call) where TFacade : notnull
    {
        // A new scope per call, as each request gets, so scoped services such as the database
        // context are not shared between calls.
        await using var scope = Host.Scope();
        return await call(scope.ServiceProvider.GetRequiredService<TFacade>());
    }
}

/// <summary>
/// Shares one ShopDay across its tests; none of them changes the shop's sales, purchases or stock,
/// so the expected totals stay fixed.
/// </summary>
public class ReportTests(ShopDay day) : IClassFixture<ShopDay>
{
    /// <summary>
    /// Every record of the fixture is made on this day; ranges below run from it to the next day.
    /// </summary>
    private static DateTime Today => BusinessClock.Today;

    [Fact]
    public async Task Advanced_reports_and_Excel_are_refused_at_their_gate_on_the_Basic_trial()
    {
        // Each is refused with 403 and FEATURE_NOT_IN_PLAN on the trial's plan, while the same
        // reports are read below through Below.
        foreach (var url in new[] { "/api/Reports/Sale/sales/daily", "/api/Reports/Sale/product-profit", "/api/Reports/Purchase/daily", "/api/finance/stockvalue", "/api/Excel/products" })
        {
            var response = await day.Admin.GetAsync(url);
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("FEATURE_NOT_IN_PLAN", await response.Content.ReadAsStringAsync());
        }
        var export = await day.Admin.PostAsJsonAsync("/api/Reports/Excel", new { title = "x" });
        Assert.Equal(HttpStatusCode.Forbidden, export.StatusCode);
    }

    [Fact]
    public async Task Sales_reports_give_the_days_sales_less_its_returns_with_payments_and_profit()
    {
        // Three invoices with 3 + 5 + 2 + 1 = 11 units, of which 2 came back.
        var summary = await day.Below<ISaleReportFacade, SalesSummaryDto>(f => f.GetDailyAsync(Today, ShopDay.All));
        Assert.Equal((3, 11, 2), (summary.TotalInvoices, summary.TotalItemsQty, summary.TotalReturnedQty));
        // Gross is 1050000 + 500000 + 1000000 + 100000; discounts are 50000 + 100000; returns are
        // the 385000 and 467500 refunded with their tax and duty.
        Assert.Equal((2650000m, 150000m, 852500m), (summary.TotalGross, summary.TotalDiscount, summary.TotalReturns));
        // Returned tax and duty leave the totals; net is gross less discounts and returned goods.
        Assert.Equal((101250m, 11250m, 1725000m), (summary.TotalTax, summary.TotalDuty, summary.TotalNet));
        // Per method, received less refunded, e.g. cash 1655000 - 385000 = 1270000; the credit
        // sale has nothing refunded.
        Assert.Equal(new[] { (1, 1655000m, 385000m, 1270000m), (2, 935000m, 467500m, 467500m), (3, 100000m, 0m, 100000m) },
            summary.PaymentTotals.Select(p => (p.Method, p.Received, p.Refunded, p.Net)));
        // The customer's 60000 receipt shows only here, by card.
        Assert.Equal((2, 60000m, 0m, 60000m), summary.AccountTotals.Select(a => (a.Method, a.Received, a.Paid, a.Net)).Single());

        var persian = new PersianCalendar();
        // Asked by the Persian calendar year and month of today, the month holds the same three
        // invoices.
        var month = await day.Below<ISaleReportFacade, SalesSummaryDto>(f => f.GetMonthlyAsync(persian.GetYear(Today), persian.GetMonth(Today), ShopDay.All, persian: true));
        Assert.Equal((3, 1725000m), (month.TotalInvoices, month.TotalNet));
        // A scope for branch 2 sees none of branch 1's sales.
        var otherBranch = await day.Below<ISaleReportFacade, SalesSummaryDto>(f => f.GetDailyAsync(Today, new RequestScopeModel { SellerId = 1, BranchId = 2 }));
        Assert.Equal((0, 0m), (otherBranch.TotalInvoices, otherBranch.TotalNet));

        // Net sales keep line discounts but not the invoice discount: tea is 1000000 - 50000 -
        // 475000 returned = 475000; milk is 1050000 - 350000.
        var top = await day.Below<ISaleReportFacade, List<TopSaleProductDto>>(f => f.GetTopProductsAsync(Today, Today.AddDays(1), ShopDay.All));
        Assert.Equal(new[] { ("Bread", 6, 0, 600000m), ("Milk", 3, 1, 700000m), ("Tea", 2, 1, 475000m) },
            top.Select(t => (t.ProductName, t.QtySold, t.QtyReturned, t.NetSales)));

        var days = await day.Below<ISaleReportFacade, List<DailySalesRowDto>>(f => f.GetDailyBreakdownAsync(Today.Year, Today.Month, ShopDay.All));
        // One row for each day of the Gregorian month, empty days included.
        Assert.Equal(DateTime.DaysInMonth(Today.Year, Today.Month), days.Count);
        var row = days.Single(d => d.Invoices > 0);
        // Cost is bread 6 x 60000 + milk 2 x 300000 + tea 1 x 400000 = 1360000; profit is net less
        // cost.
        Assert.Equal((Today, 1725000m, 1360000m, 365000m), (row.Day, row.Net, row.Cost, row.Profit));

        // Sales match the top products; cost is the kept units at purchase price, e.g. milk 2 x
        // 300000.
        var profit = await day.Below<ISaleReportFacade, ProductProfitReportDto>(f => f.GetProductProfitAsync(Today, Today.AddDays(1), null, 0, ShopDay.All));
        Assert.Equal(new[] { ("Bread", 600000m, 360000m), ("Milk", 700000m, 600000m), ("Tea", 475000m, 400000m) },
            profit.Items.Select(i => (i.ProductName, i.Sales, i.Cost)));
        // The invoice discount, less the share given back with the returned tea.
        Assert.Equal((415000m, 50000m, 365000m), (profit.TotalProfit, profit.InvoiceDiscount, profit.ProfitAfterInvoiceDiscount));
    }

    [Fact]
    public async Task Product_profit_checks_its_range_and_sort_and_orders_by_the_sort_asked()
    {
        // The third argument is the sort name, null in the test above.
        var sales = (string? sort, DateTime from, DateTime to) => day.Below<ISaleReportFacade, ProductProfitReportDto>(f => f.GetProductProfitAsync(from, to, sort, 0, ShopDay.All));
        // An empty range, a range of 367 days and an unknown sort are each refused.
        var refused = new[] { ("profit", Today, Today), ("profit", Today, Today.AddDays(367)), ("cheapest", Today, Today.AddDays(1)) };
        foreach (var (sort, from, to) in refused)
            await Assert.ThrowsAsync<DomainValidationException>(() => sales(sort, from, to));
        // The sort name is trimmed and read without regard to case; loss puts the smallest profit
        // first: tea 75000, milk 100000, bread 240000.
        Assert.Equal(new[] { "Tea", "Milk", "Bread" }, (await sales(" LOSS ", Today, Today.AddDays(1))).Items.Select(i => i.ProductName));
        // Margin orders by profit over sales, highest first: bread 40%, tea about 15.8%, milk
        // about 14.3%.
        Assert.Equal(new[] { "Bread", "Tea", "Milk" }, (await sales("margin", Today, Today.AddDays(1))).Items.Select(i => i.ProductName));
    }

    [Fact]
    public async Task Purchase_reports_give_the_days_purchases_less_its_purchase_returns()
    {
        var summary = await day.Below<IPurchaseReportFacade, PurchaseSummaryDto>(f => f.GetDailyAsync(Today, ShopDay.All));
        // 29 units were bought for 5840000; the return of 2 bread at 60000 leaves 27 and 5720000.
        Assert.Equal((1, 27, 5720000m), (summary.TotalReceipts, summary.TotalItemsQty, summary.TotalGross));
        var month = await day.Below<IPurchaseReportFacade, PurchaseSummaryDto>(f => f.GetMonthlyAsync(Today.Year, Today.Month, ShopDay.All));
        Assert.Equal(5720000m, month.TotalGross);
        var top = await day.Below<IPurchaseReportFacade, List<TopPurchasedProductDto>>(f => f.GetTopProductsAsync(Today, Today.AddDays(1), ShopDay.All, 2));
        // Limited to the top 2 by quantity: bread's 14 less the 2 returned still leads milk's 10.
        Assert.Equal(new[] { ("Bread", 12), ("Milk", 10) }, top.Select(t => (t.ProductName, t.QtyPurchased)));
    }

    [Fact]
    public async Task Financial_summary_gives_the_days_sales_and_profit_and_the_stock_at_average_cost()
    {
        var daily = await day.Below<IFinanceReportFacade, FinanceReportResponseDto>(f => f.GetDailyReportAsync(Today, ShopDay.All, default));
        // Milk 8 x 300,000 + bread 6 x 60,000 + tea 4 x 400,000.
        Assert.Equal((1775000m, 365000m, 4360000m), (daily.GrossProfit, daily.NetProfit, daily.CurrentStockValue));
        // Over the month the figures match the day, as the fixture has no other day.
        var monthly = await day.Below<IFinanceReportFacade, FinanceReportResponseDto>(f => f.GetMonthlyReportAsync(Today, ShopDay.All, default));
        Assert.Equal((1775000m, 365000m), (monthly.GrossProfit, monthly.NetProfit));
    }

    [Fact]
    public async Task Low_stock_lists_the_branchs_products_at_or_below_their_own_minimum_or_the_threshold()
    {
        // Low stock is not refused on the trial, so it is read over HTTP; the default threshold is
        // 5.
        var report = (await ShopHost.Json(await day.Admin.GetAsync("/api/Reports/Stock/low-stock")))!["result"]!;
        Assert.Equal(5, (int)report["threshold"]!);
        // Bread at 6 is under its own minimum of 8, short 2; tea at 4 falls back to the threshold
        // of 5, short 1; milk at 8 is above 5 and left out.
        Assert.Equal(new[] { ("Bread", 6, 8, true, 2), ("Tea", 4, 5, false, 1) }, report["items"]!.AsArray()
            .Select(i => ((string)i!["productName"]!, (int)i["qty"]!, (int)i["minStock"]!, (bool)i["ownMinStock"]!, (int)i["shortage"]!)));
        var higher = (await ShopHost.Json(await day.Admin.GetAsync("/api/Reports/Stock/low-stock?threshold=8&branchId=1")))!["result"]!;
        // At threshold 8, milk's 8 counts as at or below it; rows run by shortage: tea 4, bread 2,
        // milk 0.
        Assert.Equal(new[] { "Tea", "Bread", "Milk" }, higher["items"]!.AsArray().Select(i => (string)i!["productName"]!));

        // A threshold that is not a number, or is negative, is a bad request; an unknown branch is
        // not found.
        Assert.Equal(HttpStatusCode.BadRequest, (await day.Admin.GetAsync("/api/Reports/Stock/low-stock?threshold=abc")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await day.Admin.GetAsync("/api/Reports/Stock/low-stock?threshold=-1")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await day.Admin.GetAsync("/api/Reports/Stock/low-stock?branchId=99")).StatusCode);
    }

    [Fact]
    public async Task A_report_table_exported_to_Excel_reads_back_with_its_title_summary_and_typed_cells()
    {
        // A title, one summary pair, a text and a money column, then a row whose text starts with
        // = and a row with a null amount.
        var dto = Request("""{"title":"فروش روزانه","summary":[{"label":"جمع","value":"1,000"}],"columns":[{"header":"کالا","kind":"text"},{"header":"مبلغ","kind":"money"}],"rows":[["=شیر",350000],["نان",null]]}""");
        var bytes = await day.Below<IReportExportFacade, byte[]>(f => f.ExportAsync(dto));
        using (var book = new XLWorkbook(new MemoryStream(bytes)))
        {
            var sheet = book.Worksheets.Single();
            // Row 1 holds the title, row 2 the summary, row 4 the headers and rows from 5 the
            // data.
            Assert.Equal(("فروش روزانه", "جمع", "1,000"), (sheet.Cell(1, 1).GetString(), sheet.Cell(2, 1).GetString(), sheet.Cell(2, 2).GetString()));
            Assert.Equal(("کالا", "مبلغ"), (sheet.Cell(4, 1).GetString(), sheet.Cell(4, 2).GetString()));
            // A formula-looking text stays text; money is a number.
            Assert.Equal((" =شیر", 350000d), (sheet.Cell(5, 1).GetString(), sheet.Cell(5, 2).GetDouble()));
            // A null money cell is left empty.
            Assert.True(sheet.Cell(6, 2).IsEmpty());
        }
        await using (var scope = day.Host.Scope())
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Exactly one export is logged: this is the only export in the class that succeeds,
            // and the refused ones log none.
            Assert.Equal(1, await db.AuditLogs.CountAsync(a => a.Action == "Export" && a.EntityType == "Report"));
        }
    }

    /// <summary>
    /// Each case breaks one rule: a blank title, no columns, an unknown kind, a row with more cells
    /// than columns, or a cell that is neither text nor number; the message must contain the given
    /// part.
    /// </summary>
    [Theory]
    [InlineData("""{"title":"  ","columns":[{"header":"a","kind":"text"}],"rows":[]}""", "عنوان گزارش الزامی است")]
    [InlineData("""{"title":"t","columns":[],"rows":[]}""", "ستون")]
    [InlineData("""{"title":"t","columns":[{"header":"a","kind":"date"}],"rows":[]}""", "نوع ستون نامعتبر است")]
    [InlineData("""{"title":"t","columns":[{"header":"a","kind":"text"}],"rows":[["x","y"]]}""", "ردیف بیشتر از ستون‌ها خانه دارد")]
    [InlineData("""{"title":"t","columns":[{"header":"a","kind":"text"}],"rows":[[true]]}""", "فقط متن یا عدد")]
    public async Task A_report_table_that_breaks_a_rule_is_refused(string json, string message)
    {
        // Called through Below, so the refusal comes from the export facade's own checks, not the
        // gate.
        var error = await Assert.ThrowsAsync<DomainValidationException>(() => day.Below<IReportExportFacade, byte[]>(f => f.ExportAsync(Request(json))));
        Assert.Contains(message, error.Message);
    }

    /// <summary>
    /// Web defaults read the camelCase names of the JSON cases.
    /// </summary>
    private static ReportExportRequestDto Request(string json) =>
        JsonSerializer.Deserialize<ReportExportRequestDto>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
}
