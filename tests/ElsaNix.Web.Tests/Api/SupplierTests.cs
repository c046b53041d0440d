/*
 * Drives the supplier and purchase API end to end against a fresh ShopHost for each test, signed
 * in as the admin. Each test builds up state call by call, so the order matters. Payments,
 * receipts and bounced cheques move the supplier's running balance. Purchases, returns and barcode
 * receipts move stock and the product's average cost, which CostAsync reads straight from the
 * database. A positive balance is what the shop owes the supplier; a negative one is what the
 * supplier owes back. The helpers at the end return the new record's id from each add call.
 */
using System.Net.Http.Json;
using ElsaNix.Web.Infrastructure.DbContexts;
using ElsaNix.Web.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static ElsaNix.Web.Tests.Api.AccountCalls;

namespace ElsaNix.Web.Tests.Api;

public class SupplierTests
{
    [Fact]
    public async Task Suppliers_are_added_listed_edited_and_deleted_once_settled()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        var alborz = await SupplierAsync(admin, "پخش البرز");
        // The padded name is stored trimmed, so adding the bare name next is refused as a
        // duplicate.
        var kaleh = await SupplierAsync(admin, " کاله ");
        Assert.Equal("نام تأمین‌کننده الزامی است", await Refused(admin.PostAsJsonAsync("/api/Supplier/add", new { name = "", isActive = true })));
        Assert.Equal("تأمین‌کننده‌ای با این نام قبلاً ثبت شده است", await Refused(admin.PostAsJsonAsync("/api/Supplier/add", new { name = "کاله", isActive = true })));
        // A mobile number with a dash is refused; only digits pass, as the valid edit after it
        // shows.
        Assert.Equal("شماره‌ی تماس نامعتبر است (فقط رقم)",
            await Refused(admin.PutAsJsonAsync($"/api/Supplier/{kaleh}", new { name = "کاله", mobile = "021-888", isActive = true })));
        await Ok(admin.PutAsJsonAsync($"/api/Supplier/{kaleh}", new { name = "لبنیات کاله", mobile = "02188888888", note = "تحویل صبح", isActive = true }));

        var oil = await ProductAsync(admin, "6260000000036", 20, 0);
        // With no payments the 5 × 8 purchase stays on credit, so this supplier's balance becomes
        // 40.
        await Ok(admin.PostAsJsonAsync("/api/Purchase/add", new { supplierId = alborz, items = new[] { new { productId = oil, qty = 5, unitPrice = 8 } } }));
        // A supplier with an open balance cannot be deleted, and the refusal quotes that balance.
        // The other supplier has a zero balance and is deleted.
        Assert.Equal("مانده‌ی حساب این تأمین‌کننده 40 ریال است؛ اول حساب را تسویه کنید", await Refused(admin.DeleteAsync($"/api/Supplier/{alborz}")));
        await Ok(admin.DeleteAsync($"/api/Supplier/{kaleh}"));

        var list = (await Ok(admin.GetAsync("/api/Supplier/all")))!.AsArray();
        // Only the undeletable supplier is left, still carrying the 40 owed from its unpaid
        // purchase.
        Assert.Equal([("پخش البرز", 40m)], list.Select(s => ((string)s!["name"]!, (decimal)s["balance"]!)));
    }

    [Fact]
    public async Task Payments_and_receipts_settle_the_supplier_account_and_a_bounced_cheque_is_owed_again()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        var supplier = await SupplierAsync(admin, "پخش البرز");
        var oil = await ProductAsync(admin, "6260000000036", 20, 0);
        await Ok(admin.PostAsJsonAsync("/api/Purchase/add", new { supplierId = supplier, items = new[] { new { productId = oil, qty = 5, unitPrice = 8 } } }));

        // Starting from 40 owed: cash 10 leaves 30, and the method 4 cheque of 20 leaves 10. The
        // cheque call returns the cheque id that is bounced later.
        await Ok(admin.PostAsJsonAsync($"/api/Supplier/{supplier}/pay", new { method = 1, amount = 10 }));
        var cheque = (int)(await Ok(admin.PostAsJsonAsync($"/api/Supplier/{supplier}/pay",
            new { method = 4, amount = 20, reference = "PC-1", bankName = "ملت", dueDate = "2030-01-20" })))!;
        // An amount this large is refused outright rather than booked.
        Assert.Equal("مبلغ نامعتبر است", await Refused(admin.PostAsJsonAsync($"/api/Supplier/{supplier}/pay", new { method = 1, amount = 2000000000000 })));
        // While the shop still owes the supplier, nothing can be received from the supplier.
        Assert.Equal("تأمین‌کننده به ما بدهکار نیست؛ دریافت از تأمین‌کننده فقط تا مبلغ بدهی او ممکن است",
            await Refused(admin.PostAsJsonAsync($"/api/Supplier/{supplier}/receive", new { method = 1, amount = 5 })));
        // The 30 transfer overpays the 10 still owed, so the supplier now owes the shop 20.
        // Receipts are capped at that 20, so 25 is refused and exactly 20 brings the balance to 0.
        await Ok(admin.PostAsJsonAsync($"/api/Supplier/{supplier}/pay", new { method = 2, amount = 30, reference = "TR-5" }));
        Assert.Equal("بدهی تأمین‌کننده به ما 20 ریال است؛ بیشتر از آن دریافت نمی‌شود",
            await Refused(admin.PostAsJsonAsync($"/api/Supplier/{supplier}/receive", new { method = 1, amount = 25 })));
        await Ok(admin.PostAsJsonAsync($"/api/Supplier/{supplier}/receive", new { method = 1, amount = 20 }));
        // Setting the first cheque to status 3 bounces it, so its 20 is owed again.
        await Ok(admin.PostAsJsonAsync($"/api/Cheque/4/{cheque}/status", new { status = 3 }));
        // This 40 purchase is paid in full by its own cheque, so it adds nothing to the balance.
        // That cheque is then found as the first one with status 1 and direction 2, and bouncing
        // it raises the balance by 40.
        await PurchaseAsync(admin, new { supplierId = supplier, items = new[] { new { productId = oil, qty = 5, unitPrice = 8 } },
            payments = new[] { new { method = 4, amount = 40, reference = "PC-2", dueDate = "2030-02-01" } } });
        var purchaseCheque = (int)(await Ok(admin.GetAsync("/api/Cheque?status=1&direction=2")))![0]!["id"]!;
        await Ok(admin.PostAsJsonAsync($"/api/Cheque/3/{purchaseCheque}/status", new { status = 3 }));

        var account = (await Ok(admin.GetAsync($"/api/Supplier/{supplier}/account")))!;
        // The second value of each pair follows the running balance: 40 after the first purchase,
        // 30 and 10 after the two payments, -20 after the transfer, 0 after the receipt, then 20
        // and 60 after the two bounced cheques.
        Assert.Equal([(1, 40m), (2, 30m), (2, 10m), (2, -20m), (3, 0m), (4, 20m), (4, 60m)], Statement(account));
        Assert.Equal(60m, (decimal)(await Ok(admin.GetAsync("/api/Supplier/all")))![0]!["balance"]!);
    }

    [Fact]
    public async Task Purchases_average_the_cost_and_a_return_sends_back_only_what_the_branch_holds()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        var supplier = await SupplierAsync(admin, "پخش البرز");
        var oil = await ProductAsync(admin, "6260000000036", 20, 0);
        // A new product has no stock and no average cost yet.
        Assert.Equal((0, null), await CostAsync(host, oil));

        var first = await PurchaseAsync(admin, new { supplierId = supplier, supplierInvoiceNo = "F-1", items = new[] { new { productId = oil, qty = 10, unitPrice = 5 } },
            payments = new[] { new { method = 1, amount = 50 } } });
        // The first purchase sets the average to its own unit price. The second averages in: (10 ×
        // 5 + 5 × 8) / 15 = 6.
        Assert.Equal((10, 5m), await CostAsync(host, oil));
        var second = await PurchaseAsync(admin, new { supplierId = supplier, items = new[] { new { productId = oil, qty = 5, unitPrice = 8 } } });
        Assert.Equal((15, 6m), await CostAsync(host, oil));
        Assert.Equal("تأمین‌کننده الزامی است", await Refused(admin.PostAsJsonAsync("/api/Purchase/add", new { supplierId = 0, items = new[] { new { productId = oil, qty = 1, unitPrice = 5 } } })));

        // The return is made against a purchase line id, so the line is looked up first. Returned
        // units come off at that line's own price of 5, not at the current average.
        var firstLine = (int)(await Ok(admin.GetAsync($"/api/Purchase/{first}")))!["items"]![0]!["id"]!;
        await Ok(admin.PostAsJsonAsync($"/api/Purchase/{first}/return", new { reason = "معیوب", items = new[] { new { purchaseInvoiceItemId = firstLine, qty = 4 } } }));
        // (15 × 6 − 4 × 5) / 11
        Assert.Equal((11, 6.3636m), await CostAsync(host, oil));
        // The first purchase was paid in cash, and the second left 40 on credit. The 4 × 5 = 20
        // return is taken off that credit, leaving 20.
        Assert.Equal(20m, (decimal)(await Ok(admin.GetAsync($"/api/Supplier/{supplier}/account")))!["balance"]!);

        // Selling 9 of the 11 in stock leaves 2 in the branch. A return of 5 is therefore refused
        // even though the purchase line had 5, and neither stock nor cost changes.
        await SaleAsync(admin, null, oil, 9, new { method = 1, amount = 180 });
        var secondLine = (int)(await Ok(admin.GetAsync($"/api/Purchase/{second}")))!["items"]![0]!["id"]!;
        Assert.Equal("از کالای «کالا 36» فقط 2 عدد در انبار این شعبه هست؛ بیشتر از موجودی برگشت نمی‌خورد",
            await Refused(admin.PostAsJsonAsync($"/api/Purchase/{second}/return", new { items = new[] { new { purchaseInvoiceItemId = secondLine, qty = 5 } } })));
        Assert.Equal((2, 6.3636m), await CostAsync(host, oil));

        // The padded barcode still matches the product, so this receipt without a supplier updates
        // stock and average cost too.
        await Ok(admin.PostAsJsonAsync("/api/Inventory/purchase/barcodes", new { items = new[] { new { barcode = " 6260000000036 ", qty = 8, purchasePrice = 9 } } }));
        // (2 × 6.3636 + 8 × 9) / 10
        Assert.Equal((10, 8.4727m), await CostAsync(host, oil));
        // The barcode receipt has no supplier, so only the two supplier purchases are listed.
        Assert.Equal(2, (await Ok(admin.GetAsync($"/api/Purchase?supplierId={supplier}")))!.AsArray().Count);
    }

    [Fact]
    public async Task A_purchase_spreads_discount_into_unit_cost_and_its_returns_share_the_tax_up_to_what_is_left()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        var supplier = await SupplierAsync(admin, "پخش البرز");
        var oil = await ProductAsync(admin, "6260000000036", 20, 0);
        var bread = await ProductAsync(admin, "6260000000029", 20, 0);
        // The two lines total 3 × 10 + 7 × 10 = 100. After the 10 discount that is 90, and the 9
        // tax makes 99 payable. Payments must add up to exactly 99, which is why 50 alone is
        // refused.
        var items = new[] { new { productId = oil, qty = 3, unitPrice = 10 }, new { productId = bread, qty = 7, unitPrice = 10 } };
        Assert.Equal("جمع پرداخت‌ها (50) با مبلغ قابل پرداخت فاکتور خرید (99) برابر نیست",
            await Refused(admin.PostAsJsonAsync("/api/Purchase/add", new { supplierId = supplier, discount = 10, taxAmount = 9, items, payments = new[] { new { method = 1, amount = 50 } } })));
        var id = await PurchaseAsync(admin, new { supplierId = supplier, supplierInvoiceNo = "F-2", discount = 10, taxAmount = 9, items,
            payments = new[] { new { method = 1, amount = 50 }, new { method = 3, amount = 49 } } });
        // A supplier invoice number may be used only once per supplier, and an inactive supplier
        // cannot be bought from.
        Assert.Equal("فاکتور شماره‌ی F-2 این تأمین‌کننده قبلاً ثبت شده است",
            await Refused(admin.PostAsJsonAsync("/api/Purchase/add", new { supplierId = supplier, supplierInvoiceNo = "F-2", items })));
        var inactive = (int)(await Ok(admin.PostAsJsonAsync("/api/Supplier/add", new { name = "غیرفعال", isActive = false })))!;
        Assert.Equal("این تأمین‌کننده غیرفعال است", await Refused(admin.PostAsJsonAsync("/api/Purchase/add", new { supplierId = inactive, items })));

        var purchase = (await Ok(admin.GetAsync($"/api/Purchase/{id}")))!;
        // The discount is spread over the lines, so each unit costs 10 × 90 / 100 = 9.
        Assert.Equal([9m, 9m], purchase["items"]!.AsArray().Select(i => (decimal)i!["unitCost"]!));
        var (oilLine, breadLine) = ((int)purchase["items"]![0]!["id"]!, (int)purchase["items"]![1]!["id"]!);
        // Only some refund methods are accepted, and method 4 is not one of them. A quantity above
        // the 3 still returnable on the line is also refused.
        Assert.Equal("نحوه‌ی تسویه‌ی برگشت نامعتبر است (کم از حساب تأمین‌کننده، نقد یا کارت)",
            await Refused(admin.PostAsJsonAsync($"/api/Purchase/{id}/return", new { refundMethod = 4, items = new[] { new { purchaseInvoiceItemId = oilLine, qty = 1 } } })));
        Assert.Equal("تعداد برگشتی کالای «کالا 36» بیشتر از باقی‌مانده‌ی آن در این فاکتور (3) است",
            await Refused(admin.PostAsJsonAsync($"/api/Purchase/{id}/return", new { items = new[] { new { purchaseInvoiceItemId = oilLine, qty = 4 } } })));

        // 2 × 9 × 99/90 = 19.8, rounded to 20 and refunded in cash; the rest (79) goes against the supplier's account.
        await Ok(admin.PostAsJsonAsync($"/api/Purchase/{id}/return", new { refundMethod = 1, items = new[] { new { purchaseInvoiceItemId = oilLine, qty = 2 } } }));
        // These are the last 3 units on the invoice. Pro rata they would come to 8 × 9 × 99/90 =
        // 79.2, but the return is held to what is left of the 99, so it is 99 − 20 = 79.
        await Ok(admin.PostAsJsonAsync($"/api/Purchase/{id}/return", new { items = new[] { new { purchaseInvoiceItemId = oilLine, qty = 1 }, new { purchaseInvoiceItemId = breadLine, qty = 7 } } }));
        purchase = (await Ok(admin.GetAsync($"/api/Purchase/{id}")))!;
        Assert.Equal([20m, 79m], purchase["returns"]!.AsArray().Select(r => (decimal)r!["amount"]!));
        Assert.Equal(99m, (decimal)purchase["returnedAmount"]!);
        // The balance of -30 equals 49 − 79. The 49 paid with method 3 stayed owed on the account,
        // and the 79 return was taken off it.
        Assert.Equal(-30m, (decimal)(await Ok(admin.GetAsync($"/api/Supplier/{supplier}/account")))!["balance"]!);
        // Once every unit is returned, any further return on the invoice is refused.
        Assert.Equal("همه‌ی کالاهای این فاکتور خرید قبلاً برگشت خورده‌اند",
            await Refused(admin.PostAsJsonAsync($"/api/Purchase/{id}/return", new { items = new[] { new { purchaseInvoiceItemId = oilLine, qty = 1 } } })));
    }

    /// <summary>
    /// Adds an active supplier and returns the id from the response result.
    /// </summary>
    private static async Task<int> SupplierAsync(HttpClient admin, string name) =>
        (int)(await Ok(admin.PostAsJsonAsync("/api/Supplier/add", new { name, isActive = true })))!;

    /// <summary>
    /// Posts any anonymous purchase body and returns the new invoice id.
    /// </summary>
    private static async Task<int> PurchaseAsync(HttpClient admin, object purchase) =>
        (int)(await Ok(admin.PostAsJsonAsync("/api/Purchase/add", purchase)))!;

    /// <summary>The product's stock over all branches and its weighted-average purchase cost.</summary>
    private static async Task<(int, decimal?)> CostAsync(ShopHost host, int productId)
    {
        // Reads the data in its own service scope and DbContext, outside the HTTP clients.
        // SingleAsync throws if the product id does not exist.
        await using var scope = host.Scope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var average = await db.Products.Where(p => p.Id == productId).Select(p => p.PurchasePriceAvg).SingleAsync();
        return (await db.Stocks.Where(s => s.ProductId == productId).SumAsync(s => s.Qty), average);
    }
}
