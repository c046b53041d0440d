/*
 * Drives the customer and cheque endpoints over HTTP against a ShopHost. It covers the default
 * cash customer's fixed rules, mobile validation, soft deletion, and how sales, receipts, payments
 * and cheque status changes build a customer's running balance. Each test starts its own host and
 * admin client, so no data carries between tests. The AccountCalls helpers unwrap the JSON
 * envelope: Ok returns its result on a 200, Message and Refused return its message on a 200 or a
 * 400, and Statement turns an account into (type, running balance) pairs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ElsaNix.Web.Infrastructure.DbContexts;
using ElsaNix.Web.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static ElsaNix.Web.Tests.Api.AccountCalls;

namespace ElsaNix.Web.Tests.Api;

public class CustomerTests
{
    [Fact]
    public async Task Customers_are_added_listed_edited_and_soft_deleted()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        // A blank name creates the cash customer, which is later listed under its own fixed name
        // rather than the blank one sent.
        await Ok(admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "" }));
        var ali = (int)(await Ok(admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "علی رضایی", mobile = "09120000000" })))!;
        var maryam = (int)(await Ok(admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "مریم احمدی", mobile = "09121111111" })))!;
        // Twenty-five characters exceed the 20-character limit, so the add gets a 400 and its
        // message is compared.
        Assert.Equal("موبایل حداکثر 20 کاراکتر است",
            await Refused(admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "x", mobile = new string('0', 25) })));

        // The new name is sent with surrounding spaces, and the listing below shows it trimmed.
        await Ok(admin.PutAsJsonAsync($"/api/Customer/{maryam}", new { fullName = " مریم رضایی ", mobile = "09122222222", address = "شیراز" }));
        await Ok(admin.DeleteAsync($"/api/Customer/{ali}"));

        // Ali is soft-deleted, so the list holds only the edited Maryam and the cash customer, in
        // that order.
        var list = (await Ok(admin.GetAsync("/api/Customer/all")))!.AsArray();
        Assert.Equal(["مریم رضایی", "مشتری نقدی"], list.Select(c => (string)c!["fullName"]!));
        Assert.Equal(("09122222222", "شیراز"), ((string)list[0]!["mobile"]!, (string)list[0]!["address"]!));
        Assert.True((bool)list[1]!["isDefault"]!);
        // A second delete of the same id gets 404, so the endpoint no longer finds soft-deleted
        // rows.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/Customer/{ali}")).StatusCode);
        await using var scope = host.Scope();
        // IgnoreQueryFilters lifts the query filter so the deleted row can be read, showing it
        // still exists with IsDeleted set.
        Assert.True((await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Customers.IgnoreQueryFilters().SingleAsync(c => c.Id == ali)).IsDeleted);
    }

    [Fact]
    public async Task The_cash_customer_is_fixed_and_has_no_account_and_mobiles_stay_unique()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        // A named first customer stays an ordinary one; a blank name makes the shop's default (cash) customer.
        var sara = (int)(await Ok(admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "سارا" })))!;
        // Sara was added first with a name, so this blank-named customer is the one that becomes
        // the default.
        var first = (int)(await Ok(admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "" })))!;
        var ali = (int)(await Ok(admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "علی", mobile = "09120000000" })))!;

        Assert.Equal("مشتری پیش‌فرض (نقدی) ویرایش نمی‌شود", await Refused(admin.PutAsJsonAsync($"/api/Customer/{first}", new { fullName = "x" })));
        Assert.Equal("مشتری پیش‌فرض (نقدی) حذف نمی‌شود", await Refused(admin.DeleteAsync($"/api/Customer/{first}")));
        // The cash customer has no account, so even a plain cash receipt against it is refused.
        Assert.Equal("مشتری نقدی حساب ندارد؛ یک مشتری مشخص انتخاب کنید",
            await Refused(admin.PostAsJsonAsync($"/api/Customer/{first}/receive", new { method = 1, amount = 1000 })));
        Assert.Equal("این موبایل قبلاً ثبت شده است",
            await Refused(admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "دیگری", mobile = "09120000000" })));
        Assert.Equal("فرمت موبایل نامعتبر است", await Refused(admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "دیگری", mobile = "0912" })));
        var other = (int)(await Ok(admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "دیگری", mobile = "09121111111" })))!;
        // On update, the refusal names the customer who already holds the mobile.
        Assert.Equal("این موبایل قبلاً برای «علی» ثبت شده است",
            await Refused(admin.PutAsJsonAsync($"/api/Customer/{other}", new { fullName = "دیگری", mobile = "09120000000" })));
        // Saving Ali with his own mobile succeeds, so the uniqueness check skips the customer
        // being edited.
        await Ok(admin.PutAsJsonAsync($"/api/Customer/{ali}", new { fullName = "علی", mobile = "09120000000" }));
        await Ok(admin.PutAsJsonAsync($"/api/Customer/{sara}", new { fullName = "سارا کریمی" }));
        // The balances list holds the three named customers and leaves out the cash customer.
        // Order makes the comparison ignore the list's own ordering.
        Assert.Equal([sara, ali, other], (await Ok(admin.GetAsync("/api/Customer/balances")))!.AsArray().Select(b => (int)b!["customerId"]!).Order());
    }

    [Fact]
    public async Task Credit_sales_receipts_and_payments_make_the_balance_and_the_statement()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        var ali = await CustomerAsync(admin);
        var milk = await ProductAsync(admin, "6260000000012", 350000, 10);
        // Two units at 350,000 are paid wholly with method 3, leaving 700,000 owed on account.
        await SaleAsync(admin, ali, milk, 2, new { method = 3, amount = 700000 });

        // 500,000 in cash brings the balance down to 200,000 owed.
        await Ok(admin.PostAsJsonAsync($"/api/Customer/{ali}/receive", new { method = 1, amount = 500000 }));
        Assert.Equal("روش پرداخت نامعتبر است", await Refused(admin.PostAsJsonAsync($"/api/Customer/{ali}/receive", new { method = 3, amount = 1 })));
        // With 200,000 still owed the customer holds no credit, so even a payment of 1 to them is
        // refused.
        Assert.Equal("مشتری بستانکار نیست؛ پرداخت به مشتری فقط تا مبلغ بستانکاری او ممکن است",
            await Refused(admin.PostAsJsonAsync($"/api/Customer/{ali}/pay", new { method = 1, amount = 1 })));
        // 300,000 by method 2 takes the balance from 200,000 to -100,000. A negative balance is
        // credit the shop owes the customer.
        await Ok(admin.PostAsJsonAsync($"/api/Customer/{ali}/receive", new { method = 2, amount = 300000, reference = "POS-7" }));
        // Paying out is capped at that 100,000 of credit, so 150,000 is refused.
        Assert.Equal("بستانکاری مشتری 100,000 ریال است؛ بیشتر از آن به مشتری پرداخت نمی‌شود",
            await Refused(admin.PostAsJsonAsync($"/api/Customer/{ali}/pay", new { method = 1, amount = 150000 })));
        // Paying out 60,000 leaves -100,000 + 60,000 = -40,000.
        await Ok(admin.PostAsJsonAsync($"/api/Customer/{ali}/pay", new { method = 1, amount = 60000 }));

        var account = (await Ok(admin.GetAsync($"/api/Customer/{ali}/account")))!;
        Assert.Equal(-40000m, (decimal)account["balance"]!);
        // Running balance per line: the sale gives 700,000, the two receipts give 200,000 and
        // -100,000, and the payment gives -40,000.
        Assert.Equal([(1, 700000m), (3, 200000m), (3, -100000m), (4, -40000m)], Statement(account));
        // The cash customer is left out of balances, so the first row here is Ali's.
        Assert.Equal(-40000m, (decimal)(await Ok(admin.GetAsync("/api/Customer/balances")))![0]!["balance"]!);
    }

    [Fact]
    public async Task Cheques_are_listed_by_status_and_direction_and_cleared_or_bounced_into_the_account()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        var ali = await CustomerAsync(admin);
        var milk = await ProductAsync(admin, "6260000000012", 350000, 10);
        // The 350,000 sale is paid in full, 100,000 in cash and 250,000 by cheque CH-1, so it puts
        // nothing on account.
        await SaleAsync(admin, ali, milk, 1, new { method = 1, amount = 100000 },
            new { method = 4, amount = 250000, reference = "CH-1", bankName = "ملت", dueDate = "2030-01-10" });
        // A receipt by cheque returns the id that is later used to change that cheque's status.
        var cleared = (int)(await Ok(admin.PostAsJsonAsync($"/api/Customer/{ali}/receive",
            new { method = 4, amount = 150000, reference = "CH-2", dueDate = "2030-01-05" })))!;
        var bounced = (int)(await Ok(admin.PostAsJsonAsync($"/api/Customer/{ali}/receive",
            new { method = 4, amount = 80000, reference = "CH-3", dueDate = "2030-02-01" })))!;
        var supplier = (int)(await Ok(admin.PostAsJsonAsync("/api/Supplier/add", new { name = "پخش البرز", isActive = true })))!;
        // A supplier payment by cheque is an outgoing cheque, so it appears only under direction
        // 2.
        await Ok(admin.PostAsJsonAsync($"/api/Supplier/{supplier}/pay", new { method = 4, amount = 40, reference = "PC-1", dueDate = "2030-03-01" }));

        var received = (await Ok(admin.GetAsync("/api/Cheque?status=1&direction=1")))!.AsArray();
        // Pending received cheques come back in ascending order of due date: CH-2, then CH-1, then
        // CH-3.
        Assert.Equal(["CH-2", "CH-1", "CH-3"], received.Select(c => (string)c!["reference"]!));
        Assert.Equal(["PC-1"], (await Ok(admin.GetAsync("/api/Cheque?direction=2")))!.AsArray().Select(c => (string)c!["reference"]!));
        // The second row is the sale's cheque CH-1. Its id goes with kind 1 in the status route,
        // while receipt cheques use kind 2.
        var sale = (int)received[1]!["id"]!;

        Assert.Equal("برگشت چک ثبت شد", await Message(admin.PostAsJsonAsync($"/api/Cheque/1/{sale}/status", new { status = 3 })));
        Assert.Equal("چک وصول شد", await Message(admin.PostAsJsonAsync($"/api/Cheque/2/{cleared}/status", new { status = 2 })));
        await Ok(admin.PostAsJsonAsync($"/api/Cheque/2/{bounced}/status", new { status = 3 }));
        // A cheque that has been cleared cannot then be bounced.
        Assert.Equal("این چک قبلاً وصول شده است", await Refused(admin.PostAsJsonAsync($"/api/Cheque/2/{cleared}/status", new { status = 3 })));
        // Only cleared (2) or bounced (3) is accepted as a new status.
        Assert.Equal("وضعیت جدید چک باید «وصول‌شده» یا «برگشتی» باشد", await Refused(admin.PostAsJsonAsync($"/api/Cheque/1/{sale}/status", new { status = 1 })));
        Assert.Equal("نوع چک نامعتبر است", await Refused(admin.PostAsJsonAsync($"/api/Cheque/5/{sale}/status", new { status = 2 })));
        // An id that matches no cheque gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsJsonAsync($"/api/Cheque/1/{cleared + 99}/status", new { status = 2 })).StatusCode);

        Assert.Equal(["CH-2"], (await Ok(admin.GetAsync("/api/Cheque?status=2")))!.AsArray().Select(c => (string)c!["reference"]!));
        // Receipts of 150,000 and 80,000 are credited; the bounced sale cheque and the bounced receipt are debited back.
        var account = (await Ok(admin.GetAsync($"/api/Customer/{ali}/account")))!;
        // The two receipts take the balance to -150,000 and then -230,000. The bounced sale cheque
        // adds back 250,000, giving 20,000, and the bounced receipt adds 80,000, giving 100,000.
        // No sale line appears, and the cleared CH-2 adds none.
        Assert.Equal([(3, -150000m), (3, -230000m), (5, 20000m), (5, 100000m)], Statement(account));
        Assert.Equal(100000m, (decimal)(await Ok(admin.GetAsync("/api/Customer/balances")))![0]!["balance"]!);
    }
}

/// <summary>Calls the customer and supplier tests share.</summary>
internal static class AccountCalls
{
    /// <summary>
    /// Requires exactly 200 and puts the body in the failure message. It returns the envelope's
    /// result node, which may be null.
    /// </summary>
    public static async Task<JsonNode?> Ok(Task<HttpResponseMessage> call)
    {
        var response = await call;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.OK, body);
        return JsonNode.Parse(body)!["result"];
    }

    /// <summary>
    /// Used for actions that answer success with a message, such as cheque status changes.
    /// </summary>
    public static async Task<string> Message(Task<HttpResponseMessage> call)
    {
        var response = await call;
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (string)(await ShopHost.Json(response))!["message"]!;
    }

    /// <summary>
    /// Expects a 400 and returns its message so tests can compare the refusal text.
    /// </summary>
    public static async Task<string> Refused(Task<HttpResponseMessage> call)
    {
        var response = await call;
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        return (string)(await ShopHost.Json(response))!["message"]!;
    }

    /// <summary>A cash customer first (the shop's default), then the customer with an account.</summary>
    public static async Task<int> CustomerAsync(HttpClient admin)
    {
        // The blank-named customer added here takes the cash role, so the id returned below
        // belongs to the named customer.
        await Ok(admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "" }));
        return (int)(await Ok(admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "علی رضایی", mobile = "09120000000" })))!;
    }

    /// <summary>
    /// The product's name is built from the barcode's last two characters. It is tax exempt, and
    /// its purchase price is 1.
    /// </summary>
    public static async Task<int> ProductAsync(HttpClient admin, string barcode, decimal price, int stock) =>
        (int)(await Ok(admin.PostAsJsonAsync("/api/Product/add",
            new { name = "کالا " + barcode[^2..], barcode, price, purchasePrice = 1, taxExempt = true, inventoryCount = stock })))!;

    /// <summary>
    /// A fresh clientInvoiceId on each call keeps repeated sales from being taken as resends of one
    /// invoice. customerId may be null, and the payments are sent as given.
    /// </summary>
    public static async Task SaleAsync(HttpClient admin, int? customerId, int productId, int qty, params object[] payments) =>
        await Ok(admin.PostAsJsonAsync("/api/Invoice/add", new
        {
            clientInvoiceId = Guid.NewGuid(), customerId, discount = 0,
            items = new[] { new { productId, qty, discount = 0 } }, payments
        }));

    /// <summary>Each statement line as (type, running balance).</summary>
    public static List<(int, decimal)> Statement(JsonNode account) =>
        account["entries"]!.AsArray().Select(e => ((int)e!["type"]!, (decimal)e["balance"]!)).ToList();
}
