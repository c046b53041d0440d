/*
 * Checks the audit log. Sign-ins, a product create and edit, a sale and a new user are done over
 * HTTP, then read back through IAuditLogFacade resolved from a host scope. The facade is used
 * because the HTTP endpoint answers 403 FEATURE_NOT_IN_PLAN under the trial. The reads check
 * newest-first order, the page-size cap, per-field change records, filtering by action, entity,
 * user, search text and time range, and the validation messages for bad queries.
 */
using System.Net;
using System.Net.Http.Json;
using ElsaNix.Web.Application.Dtos.Audit;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Tests.Support;
using Microsoft.Extensions.DependencyInjection;
using static ElsaNix.Web.Tests.Api.CatalogTests;
using static ElsaNix.Web.Tests.Api.EmailTests;

namespace ElsaNix.Web.Tests.Api;

public class AuditLogTests
{
    [Fact]
    public async Task Sign_ins_product_sale_and_user_changes_are_logged_and_listed_newest_first_with_filters_below_the_gate_the_trial_keeps_closed()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        // The HTTP listing is gated by plan, while the facade read below is not.
        var refused = await CallAsync(admin.GetAsync("/api/AuditLog?page=1&pageSize=20"), HttpStatusCode.Forbidden);
        Assert.Equal("FEATURE_NOT_IN_PLAN", (string)refused["result"]!["code"]!);

        var milk = await AddProductAsync(admin, "Milk", "6260000000012", 10);
        // The change record later shows Price going from 350000, the price it was created with, to
        // the 400000 set here.
        await CallAsync(admin.PutAsJsonAsync($"/api/Product/{milk}", new { name = "Milk", barcode = "6260000000012", price = 400000, purchasePrice = 300000 }));
        // This first sale produces the invoice logged as S-<year>-B1-000001.
        await CallAsync(admin.PostAsJsonAsync("/api/POS/sale", new
        {
            clientInvoiceId = Guid.NewGuid(), discount = 0, items = new[] { new { barcode = "6260000000012", qty = 1, discount = 0 } },
            payments = new[] { new { method = 1, amount = 400000 } }
        }));
        await SecondAdminAsync(host, admin);

        await using var scope = host.Scope();
        var audit = scope.ServiceProvider.GetRequiredService<IAuditLogFacade>();
        // A page size of 500 comes back capped at 200, on page 1.
        var all = await audit.GetPagedAsync(new AuditLogQueryDto { PageSize = 500 });
        Assert.Equal((1, 200), (all.Page, all.PageSize));
        // Newest first: entries with the same timestamp are ordered by the higher Id first.
        Assert.Equal(all.Items.OrderByDescending(l => l.OccurredAtUtc).ThenByDescending(l => l.Id).Select(l => l.Id), all.Items.Select(l => l.Id));
        // Reverse makes the admin's entries oldest first, so the first four are the sign-in
        // sequence.
        var mine = all.Items.Where(l => l.UserName == "admin").Select(l => (l.Action, l.EntityType, l.EntityLabel)).Reverse().ToList();
        // The test host first tries the changed password, then signs in with the first one and changes it.
        Assert.Equal(["LoginFailed", "Login", "Update", "Login"], mine.Take(4).Select(l => l.Action));
        Assert.Contains(("Create", "Product", "Milk"), mine);
        Assert.Contains(("Update", "Product", "Milk"), mine);
        Assert.Contains(("Create", "Invoice", "S-" + DateTime.UtcNow.Year + "-B1-000001"), mine);
        Assert.Contains(("Create", "User", "kian"), mine);

        // The action filter "update" matches "Update", so it ignores case. The entity id is passed
        // as a string.
        var edit = Assert.Single((await audit.GetPagedAsync(new AuditLogQueryDto { Action = "update", EntityType = "Product", EntityId = $"{milk}" })).Items);
        // Changes is a JSON object keyed by property name, each value holding "old" and "new".
        var price = Assert.Single(edit.Changes!.Value.EnumerateObject(), p => p.Name == "Price").Value;
        Assert.Equal((350000m, 400000m), (price.GetProperty("old").GetDecimal(), price.GetProperty("new").GetDecimal()));
        // " KIA " is trimmed and matched without regard to case. It finds entries where kian is
        // either the actor or the label of the user created.
        var found = await audit.GetPagedAsync(new AuditLogQueryDto { Search = " KIA " });
        Assert.All(found.Items, l => Assert.True(l.UserName == "kian" || l.EntityLabel == "kian"));
        Assert.Equal(["Create", "Login"], found.Items.Select(l => l.Action).Distinct().Order().Take(2));
        // Page 2 of size 1 returns the second item of the same search with the same total, so
        // paging follows the same order.
        var second = await audit.GetPagedAsync(new AuditLogQueryDto { Search = "kian", Page = 2, PageSize = 1 });
        Assert.Equal((found.Total, found.Items[1].Id), (second.Total, Assert.Single(second.Items).Id));
        // kian's only sign-in entry supplies his user id for the UserId filter.
        var kianId = (await audit.GetPagedAsync(new AuditLogQueryDto { Action = "Login", Search = "kian" })).Items.Single().UserId;
        Assert.All((await audit.GetPagedAsync(new AuditLogQueryDto { UserId = kianId })).Items, l => Assert.Equal("kian", l.UserName));
        // A window that starts a minute in the future holds no entries.
        Assert.Empty((await audit.GetPagedAsync(new AuditLogQueryDto { From = DateTime.UtcNow.AddMinutes(1), To = DateTime.UtcNow.AddHours(1) })).Items);

        // Each bad query throws DomainValidationException with its message: From after To, an
        // unknown action name, and a search longer than 100 characters.
        foreach (var (query, message) in new (AuditLogQueryDto, string)[]
        {
            (new() { From = DateTime.UtcNow, To = DateTime.UtcNow.AddDays(-1) }, "تاریخ شروع باید قبل از تاریخ پایان باشد"),
            (new() { Action = "Sell" }, "نوع فعالیت نامعتبر است"),
            (new() { Search = new string('x', 101) }, "عبارت جستجو حداکثر 100 کاراکتر است"),
        })
            Assert.Equal(message, (await Assert.ThrowsAsync<DomainValidationException>(() => audit.GetPagedAsync(query))).Message);
    }
}
