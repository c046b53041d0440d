/*
 * Integration tests that drive the catalog HTTP API through a fresh ShopHost and its admin client.
 * They cover products, product photos, barcode-label PDFs and the category tree. Each test builds
 * its own host, so ids start again at 1 and no data carries over between tests. CallAsync is the
 * common path for JSON calls. AddProductAsync and AddCategoryAsync build on it and return the new
 * id taken from "result". Photo turns raw bytes into the data-URL body that both image endpoints
 * accept.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ElsaNix.Web.Tests.Support;

namespace ElsaNix.Web.Tests.Api;

public class CatalogTests
{
    /// <summary>A 1×1 PNG.</summary>
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC";

    /// <summary>
    /// Parses the body before checking the status, so a failed assertion prints the server's JSON.
    /// This means every response passed through here, success or refusal, must carry a JSON body.
    /// </summary>
    internal static async Task<JsonNode> CallAsync(Task<HttpResponseMessage> call, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await call;
        var body = (await ShopHost.Json(response))!;
        Assert.True(expected == response.StatusCode, body.ToJsonString());
        return body;
    }

    /// <summary>
    /// Every product gets the same price 350000 and purchase price 300000. The stock goes in as
    /// inventoryCount. A null categoryId is sent as JSON null, which leaves the product
    /// uncategorised.
    /// </summary>
    internal static async Task<int> AddProductAsync(HttpClient client, string name, string barcode, int stock, int? categoryId = null) =>
        (int)(await CallAsync(client.PostAsJsonAsync("/api/Product/add",
            new { name, barcode, price = 350000, purchasePrice = 300000, categoryId, inventoryCount = stock })))["result"]!;

    /// <summary>
    /// A null parentId creates the category at the top level of the tree.
    /// </summary>
    private static async Task<int> AddCategoryAsync(HttpClient client, string title, int? parentId) =>
        (int)(await CallAsync(client.PostAsJsonAsync("/api/Category/add", new { title, parentId })))["result"]!;

    /// <summary>
    /// The prefix always claims image/png whatever the bytes are. So the plain-text upload below is
    /// refused because of its content, not its declared type.
    /// </summary>
    private static object Photo(byte[] bytes) => new { image = "data:image/png;base64," + Convert.ToBase64String(bytes) };

    [Fact]
    public async Task Products_are_added_searched_found_by_barcode_edited_given_a_photo_and_deleted()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        // Milk's stock of 10 matters later. The yogurt has no stock, which is what lets it be
        // deleted at the end.
        var milk = await AddProductAsync(admin, "شیر ۱ لیتری", "6260000000012", 10);
        var yogurt = await AddProductAsync(admin, "ماست", "6260000000029", 0);

        // "total" counts every match and "items" is the page. The name search matches only the
        // yogurt.
        var page = (await CallAsync(admin.GetAsync("/api/Product/all?search=ماست")))["result"]!;
        Assert.Equal(1, (int)page["total"]!);
        Assert.Equal(yogurt, (int)page["items"]![0]!["id"]!);

        // The padded name comes back trimmed. The update leaves out categoryId and inventoryCount.
        await CallAsync(admin.PutAsJsonAsync($"/api/Product/{yogurt}",
            new { name = " ماست پرچرب ", barcode = "6260000000029", price = 210000, purchasePrice = 160000, minStock = 4 }));
        var detail = (await CallAsync(admin.GetAsync($"/api/Product/{yogurt}")))["result"]!;
        Assert.Equal(("ماست پرچرب", 160000m, 4), ((string)detail["name"]!, (decimal)detail["purchasePrice"]!, (int)detail["minStock"]!));

        await CallAsync(admin.PutAsJsonAsync($"/api/Product/{milk}/image", Photo(Convert.FromBase64String(Png))));
        // The barcode lookup still reports stock 10 after the photo upload, so setting an image
        // does not touch inventory.
        var found = (await CallAsync(admin.GetAsync("/api/Product/barcode/6260000000012")))["result"]!;
        Assert.Equal((milk, 10), ((int)found["id"]!, (int)found["inventoryCount"]!));
        // Read raw rather than through CallAsync, because this body is image bytes and not JSON.
        var image = await admin.GetAsync($"/api/Product/{milk}/image");
        Assert.Equal(Convert.FromBase64String(Png), await image.Content.ReadAsByteArrayAsync());
        Assert.Equal("image/png", image.Content.Headers.ContentType!.MediaType);
        // The ETag is the product's imageVersion in quotes. For example, imageVersion 7 gives the
        // tag "7" with its quote marks.
        Assert.Equal($"\"{(long)found["imageVersion"]!}\"", image.Headers.ETag!.Tag);

        await CallAsync(admin.DeleteAsync($"/api/Product/{yogurt}"));
        // Deleting the yogurt drops the product total from 2 to 1, and its barcode no longer
        // resolves.
        Assert.Equal(1, (int)(await CallAsync(admin.GetAsync("/api/Product/all")))["result"]!["total"]!);
        await CallAsync(admin.GetAsync("/api/Product/barcode/6260000000029"), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Product_rules_refuse_missing_or_taken_barcodes_deleting_stock_and_bad_photos()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        // Milk keeps stock 10 so that deleting it is refused. Water has a barcode with letters and
        // a hyphen, which the API accepts.
        var milk = await AddProductAsync(admin, "شیر", "6260000000012", 10);
        var water = await AddProductAsync(admin, "آب", "ABC-123", 0);

        var empty = await CallAsync(admin.PostAsJsonAsync("/api/Product/add", new { name = "x", barcode = "", price = 1, purchasePrice = 1 }), HttpStatusCode.BadRequest);
        Assert.Equal("بارکد الزامی است", (string)empty["message"]!);
        // The barcode is padded with spaces and still collides with milk's, so barcodes are
        // compared after trimming. The refusal names the product that holds the barcode.
        var taken = await CallAsync(admin.PostAsJsonAsync("/api/Product/add", new { name = "x", barcode = " 6260000000012 ", price = 1, purchasePrice = 1 }), HttpStatusCode.BadRequest);
        Assert.Contains("«شیر»", (string)taken["message"]!);
        // The same collision check applies when an existing product is edited onto a taken
        // barcode.
        taken = await CallAsync(admin.PutAsJsonAsync($"/api/Product/{water}", new { name = "آب", barcode = "6260000000012", price = 350000, purchasePrice = 300000 }), HttpStatusCode.BadRequest);
        Assert.Contains("«شیر»", (string)taken["message"]!);

        // A product that still has stock cannot be deleted, and the message quotes the count, here
        // (10).
        var stocked = await CallAsync(admin.DeleteAsync($"/api/Product/{milk}"), HttpStatusCode.BadRequest);
        Assert.Contains("(10)", (string)stocked["message"]!);

        await CallAsync(admin.PutAsJsonAsync($"/api/Product/{milk}/image", Photo(Encoding.ASCII.GetBytes("plain text"))), HttpStatusCode.BadRequest);
        // A valid PNG followed by 300 × 1024 zero bytes, so the upload is a real image that is too
        // large. The refusal mentions 300.
        var big = Convert.FromBase64String(Png).Concat(new byte[300 * 1024]).ToArray();
        var tooBig = await CallAsync(admin.PutAsJsonAsync($"/api/Product/{milk}/image", Photo(big)), HttpStatusCode.BadRequest);
        Assert.Contains("300", (string)tooBig["message"]!);
        await CallAsync(admin.PutAsJsonAsync("/api/Product/999/image", Photo(Convert.FromBase64String(Png))), HttpStatusCode.NotFound);
        // Both bad uploads were refused, so milk still has no photo and its image request returns
        // 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/Product/{milk}/image")).StatusCode);
    }

    /// <summary>
    /// Returns the raw response and bytes rather than going through CallAsync, because a successful
    /// body is a PDF and only refusals are JSON.
    /// </summary>
    private static async Task<(HttpResponseMessage Response, byte[] Pdf)> LabelsAsync(HttpClient client, object request)
    {
        var response = await client.PostAsJsonAsync("/api/Product/barcode-labels", request);
        return (response, await response.Content.ReadAsByteArrayAsync());
    }

    /// <summary>
    /// Latin-1 maps each byte to one character, so binary PDF data survives the decoding. The \b
    /// stops the pattern matching "/Type /Pages", the page-tree node. Only page objects that appear
    /// uncompressed in the file are counted.
    /// </summary>
    private static int Pages(byte[] pdf) => Regex.Matches(Encoding.Latin1.GetString(pdf), @"/Type\s*/Page\b").Count;

    [Fact]
    public async Task Barcode_labels_come_as_an_A4_pdf_of_chosen_products_a_category_or_one_full_sheet()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        // Milk is in the dairy category and water has no category. This lets one request select by
        // category and another by product ids.
        var dairy = await AddCategoryAsync(admin, "لبنیات", null);
        var milk = await AddProductAsync(admin, "شیر", "6260000000012", 0, dairy);
        var water = await AddProductAsync(admin, "آب", "ABC-123", 0);

        // Two products × 2 copies make 4 labels, which fit on one A4 page.
        var (response, pdf) = await LabelsAsync(admin, new { productIds = new[] { milk, water }, copies = 2 });
        Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("elsanix-barcode-labels-a4.pdf", response.Content.Headers.ContentDisposition!.FileName);
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(pdf, 0, 5));
        Assert.Equal(1, Pages(pdf));
        // 40 labels, three to a row, are 14 rows: two pages of eight rows.
        Assert.Equal(2, Pages((await LabelsAsync(admin, new { productIds = new[] { milk, water }, copies = 20 })).Pdf));
        // A category request prints labels for the category's products, here only milk.
        Assert.Equal(1, Pages((await LabelsAsync(admin, new { categoryId = dairy })).Pdf));
        // With fillSingleSheet, one product fills exactly one sheet.
        Assert.Equal(1, Pages((await LabelsAsync(admin, new { productIds = new[] { milk }, fillSingleSheet = true })).Pdf));
    }

    [Fact]
    public async Task Barcode_labels_refuse_a_bad_choice()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        var dairy = await AddCategoryAsync(admin, "لبنیات", null);
        await AddProductAsync(admin, "شیر", "6260000000012", 0, dairy);
        // Product 2's barcode is written in Persian digits, which is what the linear-barcode
        // refusal below rejects.
        await AddProductAsync(admin, "فارسی", "۱۲۳۴", 0);

        // The ids rely on a fresh host: category 1 is dairy, product 1 is milk, product 2 has the
        // Persian-digit barcode and product 3 does not exist. Each raw request is paired with a
        // fragment of the message it must draw.
        foreach (var (request, message) in new[]
        {
            ("{}", "کالاها یا یک دسته"),
            ("""{"productIds":[1],"categoryId":1}""", "کالاها یا یک دسته"),
            ("""{"productIds":[1],"copies":0}""", "۱ و ۵۰۰"),
            ("""{"categoryId":1,"copies":2}""", "یک برچسب"),
            ("""{"productIds":[1,2],"fillSingleSheet":true}""", "فقط یک کالا"),
            ("""{"productIds":[1,3]}""", "حذف یا غیرفعال"),
            ("""{"productIds":[2]}""", "برای چاپ خطی معتبر نیست"),
        })
        {
            // Sent as raw JSON text, so keys missing from a case are truly absent rather than
            // serialised as null.
            var body = await CallAsync(admin.PostAsync("/api/Product/barcode-labels", new StringContent(request, Encoding.UTF8, "application/json")), HttpStatusCode.BadRequest);
            Assert.Contains(message, (string)body["message"]!);
        }
    }

    [Fact]
    public async Task Categories_form_a_tree_that_is_renamed_moved_given_a_photo_and_pruned()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        var dairy = await AddCategoryAsync(admin, "لبنیات", null);
        // Created with parentId 0, then moved under dairy below. Afterwards the tree has a single
        // root.
        var drinks = await AddCategoryAsync(admin, "نوشیدنی", 0);
        var milk = await AddCategoryAsync(admin, "شیر", dairy);
        await AddProductAsync(admin, "شیر ۱ لیتری", "6260000000012", 0, milk);

        // The rename trims the padded title, and the same call moves the category under dairy.
        await CallAsync(admin.PutAsJsonAsync($"/api/Category/{drinks}", new { title = " نوشیدنی‌ها ", parentId = dairy }));
        await CallAsync(admin.PutAsJsonAsync($"/api/Category/{drinks}/image", Photo(Convert.FromBase64String(Png))));
        var tree = (await CallAsync(admin.GetAsync("/api/Category/tree")))["result"]!.AsArray();
        var root = Assert.Single(tree)!;
        Assert.Equal(dairy, (int)root["id"]!);
        var children = root["children"]!.AsArray();
        // Checks both children and their order: milk first, then the renamed drinks.
        Assert.Equal(new[] { "شیر", "نوشیدنی‌ها" }, children.Select(c => (string)c!["title"]!));
        // productCount includes the one product filed directly under milk.
        Assert.Equal(1, (int)children[0]!["productCount"]!);
        Assert.NotNull(children[1]!["imageVersion"]);
        Assert.Equal("image/png", (await admin.GetAsync($"/api/Category/{drinks}/image")).Content.Headers.ContentType!.MediaType);

        // Drinks has no children and no products, so it can be deleted, and dairy is left with the
        // single child milk.
        await CallAsync(admin.DeleteAsync($"/api/Category/{drinks}"));
        Assert.Single((await CallAsync(admin.GetAsync("/api/Category/tree")))["result"]![0]!["children"]!.AsArray());
    }

    [Fact]
    public async Task Category_rules_refuse_an_empty_title_a_loop_and_deleting_a_parent_or_a_used_category()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        var dairy = await AddCategoryAsync(admin, "لبنیات", null);
        var milk = await AddCategoryAsync(admin, "شیر", dairy);
        await AddProductAsync(admin, "شیر ۱ لیتری", "6260000000012", 0, milk);

        // An empty title is refused when adding, and a title of only spaces is refused when
        // editing.
        var empty = await CallAsync(admin.PostAsJsonAsync("/api/Category/add", new { title = "" }), HttpStatusCode.BadRequest);
        Assert.Equal("عنوان دسته‌بندی الزامی است", (string)empty["message"]!);
        await CallAsync(admin.PutAsJsonAsync($"/api/Category/{milk}", new { title = "  " }), HttpStatusCode.BadRequest);
        // Dairy may be neither its own parent nor the child of its own child milk. Both moves draw
        // the same loop message.
        foreach (var parent in new[] { dairy, milk })
        {
            var loop = await CallAsync(admin.PutAsJsonAsync($"/api/Category/{dairy}", new { title = "لبنیات", parentId = parent }), HttpStatusCode.BadRequest);
            Assert.Contains("زیردسته‌های خودش", (string)loop["message"]!);
        }
        // An unknown parent id returns 404 rather than 400.
        await CallAsync(admin.PutAsJsonAsync($"/api/Category/{milk}", new { title = "شیر", parentId = 99 }), HttpStatusCode.NotFound);
        // Dairy still has the child milk, so it cannot be deleted. Milk holds one product, and its
        // refusal starts with that count.
        Assert.Contains("زیردسته", (string)(await CallAsync(admin.DeleteAsync($"/api/Category/{dairy}"), HttpStatusCode.BadRequest))["message"]!);
        Assert.StartsWith("1 کالا", (string)(await CallAsync(admin.DeleteAsync($"/api/Category/{milk}"), HttpStatusCode.BadRequest))["message"]!);
    }
}
