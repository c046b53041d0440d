/*
 * Exercises the alerts API through a ShopHost. Admins create products, customers and cheque
 * receipts over HTTP, then read the bell from /api/Alerts and change the alert settings. BellAsync
 * unwraps the bell's "result" node. SettingsAsync always turns low stock on and backups off, so
 * only the cheque switch and window vary between calls. Seen marks are checked per user by
 * comparing the unseen counts of two admins after one of them marks an item.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ElsaNix.Web.Domain.Time;
using ElsaNix.Web.Tests.Support;
using static ElsaNix.Web.Tests.Api.CatalogTests;
using static ElsaNix.Web.Tests.Api.EmailTests;

namespace ElsaNix.Web.Tests.Api;

public class AlertTests
{
    private static async Task<JsonNode> BellAsync(HttpClient user) => (await CallAsync(user.GetAsync("/api/Alerts")))["result"]!;

    /// <summary>
    /// chequeDays defaults to 3, so a cheque due within three days is on the bell and one due later
    /// is not.
    /// </summary>
    private static Task<JsonNode> SettingsAsync(HttpClient admin, bool cheques, int chequeDays = 3) =>
        CallAsync(admin.PutAsJsonAsync("/api/Alerts/settings", new { chequesEnabled = cheques, lowStockEnabled = true, backupEnabled = false, chequeDays }));

    [Fact]
    public async Task The_bell_shows_due_cheques_low_stock_and_the_trial_and_counts_what_each_user_has_not_seen()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        var kian = await SecondAdminAsync(host, admin);
        // With the 3-day window, CH-1 (due in 2 days) falls inside it and CH-2 (due in 9 days)
        // falls outside.
        await SettingsAsync(admin, cheques: true);
        // The last argument, 3 for Milk against 40 for Rice, is what leaves only Milk in the
        // low-stock names below.
        await AddProductAsync(admin, "Milk", "6260000000012", 3);
        await AddProductAsync(admin, "Rice", "6260000000029", 40);
        await CallAsync(admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "نقدی" }));
        var reza = (int)(await CallAsync(admin.PostAsJsonAsync("/api/Customer/add", new { fullName = "Reza", mobile = "09120000001" })))["result"]!;
        // This receipt carries a bank, a reference and a due date, and the bell reports it as a
        // cheque owed by Reza.
        await CallAsync(admin.PostAsJsonAsync($"/api/Customer/{reza}/receive",
            new { method = 4, amount = 500000, reference = "CH-1", bankName = "Melli", dueDate = BusinessClock.Today.AddDays(2) }));
        await CallAsync(admin.PostAsJsonAsync($"/api/Customer/{reza}/receive",
            new { method = 4, amount = 700000, reference = "CH-2", bankName = "Melli", dueDate = BusinessClock.Today.AddDays(9) }));

        var bell = await BellAsync(admin);
        var items = bell["items"]!.AsArray();
        // The subscription item needs no setup. Order() sorts the types, so the order the API
        // returns them in does not matter.
        Assert.Equal(["cheque", "lowStock", "subscription"], items.Select(i => (string)i!["type"]!).Order());
        var cheque = items.Single(i => (string)i!["type"]! == "cheque")!;
        // daysLeft is 2 because the due date was BusinessClock.Today plus two days.
        Assert.Equal(("CH-1", 2, "Reza"), ((string?)cheque["reference"], (int)cheque["daysLeft"]!, (string?)cheque["partyName"]));
        Assert.Equal(["Milk"], items.Single(i => (string)i!["type"]! == "lowStock")!["names"]!.AsArray().Select(n => (string)n!));
        // Three unseen: the cheque, the low-stock item and the subscription, none of them marked
        // yet.
        Assert.Equal(3, (int)bell["unseenCount"]!);

        // Only the cheque's key is marked as seen, and only for the admin making the call.
        await CallAsync(admin.PostAsJsonAsync("/api/Alerts/seen", new { keys = new[] { (string)cheque["key"]! } }));
        Assert.Equal(2, (int)(await BellAsync(admin))["unseenCount"]!);
        // kian still counts all three, so the admin's seen mark does not carry over to another
        // user.
        Assert.Equal(3, (int)(await BellAsync(kian))["unseenCount"]!);

        // Switched off, cheques are not checked, so what was seen of them is kept for when they are back.
        await SettingsAsync(admin, cheques: false);
        Assert.DoesNotContain((await BellAsync(admin))["items"]!.AsArray(), i => (string)i!["type"]! == "cheque");
        // kian reads the settings the admin saved, so settings are shared while seen marks are
        // not.
        var settings = (await CallAsync(kian.GetAsync("/api/Alerts/settings")))["result"]!;
        Assert.Equal((false, 3), ((bool)settings["chequesEnabled"]!, (int)settings["chequeDays"]!));
        // Widening the window to 10 days brings in CH-2, which is due in 9.
        await SettingsAsync(admin, cheques: true, chequeDays: 10);
        bell = await BellAsync(admin);
        // CH-1 keeps the seen mark it had before cheques were switched off, and CH-2 is new and
        // unseen. Ordering the tuples puts false first.
        Assert.Equal([(false, "CH-2"), (true, "CH-1")], bell["items"]!.AsArray().Where(i => (string)i!["type"]! == "cheque")
            .Select(i => ((bool)i!["seen"]!, (string)i["reference"]!)).Order());
        // Three unseen: CH-2, low stock and the subscription. CH-1 is not counted.
        Assert.Equal(3, (int)bell["unseenCount"]!);
    }

    [Fact]
    public async Task Alert_settings_and_seen_marks_refuse_what_is_no_alert()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        // A chequeDays of 90 is over the allowed range, so the whole save is refused.
        Assert.Equal("تعداد روزهای یادآوری چک باید بین ۰ تا 60 باشد", await RefusedAsync(admin.PutAsJsonAsync("/api/Alerts/settings",
            new { chequesEnabled = true, lowStockEnabled = true, backupEnabled = true, chequeDays = 90 })));
        Assert.Equal("هشداری انتخاب نشده", await RefusedAsync(admin.PostAsJsonAsync("/api/Alerts/seen", new { keys = (string[]?)null })));
        // One key has a valid shape and the other has an unknown type; the request is refused as a
        // whole.
        Assert.Equal("شناسه\u200Cی هشدار نامعتبر است", await RefusedAsync(admin.PostAsJsonAsync("/api/Alerts/seen", new { keys = new[] { "cheque:1:1:due", "bogus:1" } })));
        // The refused save left the stored window at its earlier value of 3.
        Assert.Equal(3, (int)(await CallAsync(admin.GetAsync("/api/Alerts/settings")))["result"]!["chequeDays"]!);
    }
}
