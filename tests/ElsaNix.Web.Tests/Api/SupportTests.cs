/*
 * Checks that sending support messages depends on the host kind. A StoreHost shop admin can post a
 * valid topic and then reads the message back as the only item in its thread. A plain ShopHost
 * install gets BadRequest on posting, and its thread reports itself unavailable.
 */
using System.Net;
using System.Net.Http.Json;
using ElsaNix.Web.Tests.Support;
using static ElsaNix.Web.Tests.Api.CatalogTests;

namespace ElsaNix.Web.Tests.Api;

public class SupportTests
{
    /// <summary>
    /// The same valid question is sent to both hosts, so only the host kind differs between them.
    /// </summary>
    private static readonly object Question = new { topic = "question", text = "چطور فاکتور را باطل کنم؟", phone = (string?)null, shopName = "فروشگاه نمونه", appVersion = "1.2.0", device = "Android" };

    [Fact]
    public async Task A_cloud_shop_messages_support_and_reads_its_thread_while_a_local_install_only_reads()
    {
        await using (var cloud = new StoreHost())
        {
            var admin = await cloud.ShopAdminAsync();
            var sent = await CallAsync(admin.PostAsJsonAsync("/api/Support", Question));
            Assert.Equal("پیام شما فرستاده شد", (string)sent["message"]!);
            // The bug topic is refused with a prompt to choose a topic, and nothing is added to
            // the thread.
            var bug = await CallAsync(admin.PostAsJsonAsync("/api/Support", new { topic = "bug", text = "خطا" }), HttpStatusCode.BadRequest);
            Assert.Equal("موضوع پیام را انتخاب کنید", (string)bug["message"]!);
            var thread = (await CallAsync(admin.GetAsync("/api/Support")))["result"]!;
            Assert.True((bool)thread["available"]!);
            // The id returned by the send must match the single message in the thread, which
            // proves the refused post was not stored.
            Assert.Equal((string)sent["result"]!["id"]!, (string)Assert.Single(thread["messages"]!.AsArray())!["id"]!);
        }

        await using var local = new ShopHost();
        var owner = await local.AdminAsync();
        await CallAsync(owner.PostAsJsonAsync("/api/Support", Question), HttpStatusCode.BadRequest);
        Assert.False((bool)(await CallAsync(owner.GetAsync("/api/Support")))["result"]!["available"]!);
    }
}
