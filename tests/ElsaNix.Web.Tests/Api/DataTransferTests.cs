/*
 * Tests the Excel export and import of products, customers and suppliers by calling the
 * data-transfer facade directly from a DI scope. HTTP is used only to seed data and to read back
 * what an import stored. Book writes rows into an in-memory workbook, Below resolves the facade in
 * a fresh scope and runs one call, and Sheet reads an export back as a grid of strings. An import
 * with save set to false only previews, and any row error means nothing is saved.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using ElsaNix.Web.Application.Dtos.Import;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaNix.Web.Tests.Api;

/// <summary>Excel import and export of master data, below the licence gate that the Basic trial closes.</summary>
public class DataTransferTests
{
    /// <summary>
    /// One scope value shared by every product export and import call in these tests.
    /// </summary>
    private static readonly RequestScopeModel All = new() { HomeSellerId = 1, HomeBranchId = 1 };
    /// <summary>
    /// A header row naming six of the nine exported columns. Imports find columns by this header
    /// text in the first row.
    /// </summary>
    private static readonly object?[] ProductHeader = ["بارکد *", "نام کالا", "قیمت فروش (ریال)", "قیمت خرید (ریال)", "دسته‌بندی", "موجودی"];

    [Fact]
    public async Task Products_customers_and_suppliers_export_to_xlsx_import_from_it_and_a_bad_row_saves_nothing()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        // The HTTP route is refused with 403 and the FEATURE_NOT_IN_PLAN code, which is why the
        // rest of the tests go through the facade.
        var gate = await admin.GetAsync("/api/Excel/customers");
        Assert.Equal(HttpStatusCode.Forbidden, gate.StatusCode);
        Assert.Contains("FEATURE_NOT_IN_PLAN", await gate.Content.ReadAsStringAsync());
        await Post(admin, "/api/Product/add", new { name = "Milk", barcode = "1001", price = 350000, purchasePrice = 300000, inventoryCount = 4 });
        // The nameless-looking first customer becomes the default, so the customer seeded after it
        // is the second one.
        await Post(admin, "/api/Customer/add", new { fullName = "Walk-in" });
        var sara = (int)(await Post(admin, "/api/Customer/add", new { fullName = "Sara", mobile = "09121112233" }))!;
        await Post(admin, "/api/Supplier/add", new { name = "Dairy Co", mobile = "02188776655" });

        Assert.Equal(new[] { "بارکد *", "نام کالا", "قیمت فروش (ریال)", "قیمت خرید (ریال)", "دسته‌بندی", "معاف از مالیات", "توضیحات", "موجودی", "حداقل موجودی" },
            Sheet(await Below(host, f => f.ExportProductsAsync(All, null)), "کالاها")[0]);
        // Numbers come out as plain invariant digits. An empty category or minimum stock comes out
        // as an empty cell.
        Assert.Equal(new[] { "1001", "Milk", "350000", "300000", "", "خیر", "", "4", "" },
            Sheet(await Below(host, f => f.ExportProductsAsync(All, null)), "کالاها")[1]);
        // The first column is the customer id and the last shows 0. The row is picked by name
        // because the default customer is exported too.
        Assert.Equal(new[] { $"{sara}", "Sara", "09121112233", "", "", "0" },
            Sheet(await Below(host, f => f.ExportCustomersAsync()), "مشتری‌ها").Single(r => r[1] == "Sara"));
        Assert.Equal(new[] { "1", "Dairy Co", "02188776655", "", "", "", "0" },
            Sheet(await Below(host, f => f.ExportSuppliersAsync()), "تأمین‌کننده‌ها")[1]);

        // Row 1 matches the existing product by barcode. Its blank cells keep the old name and
        // purchase price, and the text "360,000" is read as 360000. Row 2 creates a product. The
        // category named twice is created once.
        var products = await Below(host, f => f.ImportProductsAsync(Book(ProductHeader,
            ["1001", null, "360,000", null, "لبنیات", 9],
            ["1004", "Cheese", 200000, 150000, "لبنیات", 6]), true, All));
        Assert.Equal((true, 1, 1), (products.Saved, products.Created, products.Updated));
        Assert.Equal(["لبنیات"], products.NewCategories);
        Assert.Single(products.Notes);
        var list = (await Get(admin, "/api/Product/all?page=1&pageSize=20"))!["items"]!.AsArray();
        // Milk's stock stays at 4 despite the 9 in its import row, while the new product takes its
        // stock of 6.
        Assert.Equal(new[] { ("Cheese", 200000m, 6, "لبنیات"), ("Milk", 360000m, 4, "لبنیات") },
            list.Select(p => ((string)p!["name"]!, (decimal)p["price"]!, (int)p["inventoryCount"]!, (string)p["categoryTitle"]!)).OrderBy(p => p.Item1));

        // The row with an id updates only the address, and the row without an id creates a
        // customer. "+98 912 444 5566" is stored as 09124445566.
        var customers = await Below(host, f => f.ImportCustomersAsync(Book(["کد", "نام", "موبایل", "آدرس"],
            [sara, null, null, "Tehran"], [null, "Ali", "+98 912 444 5566", null]), true));
        Assert.Equal((true, 1, 1), (customers.Saved, customers.Created, customers.Updated));
        var stored = (await Get(admin, "/api/Customer/all"))!.AsArray();
        Assert.Equal("Tehran", (string)stored.Single(c => (int)c!["id"]! == sara)!["address"]!);
        Assert.Equal("09124445566", (string)stored.Single(c => (string)c!["fullName"]! == "Ali")!["mobile"]!);

        var suppliers = await Below(host, f => f.ImportSuppliersAsync(Book(["نام", "تلفن"], ["Acme", "021-8877"], ["Beta", "12ab"]), true));
        Assert.False(suppliers.Saved);
        // The header is sheet row 1, so the second data row is row 3. Its bad phone stops the
        // whole import, so the valid first row is not stored either.
        Assert.Equal((3, "شماره‌ی تماس نامعتبر است (فقط رقم)"), suppliers.Errors.Select(e => (e.Row, e.Message)).Single());
        Assert.Equal(["Dairy Co"], (await Get(admin, "/api/Supplier/all"))!.AsArray().Select(s => (string)s!["name"]!));
    }

    [Fact]
    public async Task An_import_checks_its_rows_previews_without_saving_and_reads_back_its_own_export()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        await Post(admin, "/api/Product/add", new { name = "Milk", barcode = "ab1", price = 350000, purchasePrice = 300000, inventoryCount = 0 });

        var again = await Below(host, async f => await f.ImportProductsAsync(new MemoryStream(await f.ExportProductsAsync(All, null)), true, All));
        // Re-importing the file's own export finds the one product unchanged, with nothing created
        // or updated.
        Assert.Equal((true, 1, 0, 0), (again.Saved, again.Unchanged, again.Created, again.Updated));

        var preview = await Below(host, f => f.ImportProductsAsync(Book(ProductHeader, ["1004", "Cheese", 200000, 150000, null, null]), false, All));
        Assert.Equal((false, 1, 0), (preview.Saved, preview.Created, preview.Errors.Count));
        // The preview counts one creation, but the product total stays 1 because nothing was
        // saved.
        Assert.Equal(1, (int)(await Get(admin, "/api/Product/all?page=1&pageSize=20"))!["total"]!);

        var rows = await Below(host, f => f.ImportProductsAsync(Book(ProductHeader,
            ["AB1", "Milk 2", null, null, null, null],
            ["1005", "Butter", "abc", 0, null, null],
            ["1006", "Yogurt", 90000, 70000, null, 3],
            ["1006", "Yogurt", 90000, 70000, null, 3]), true, All));
        Assert.False(rows.Saved);
        // Sheet rows run from 2 to 5. The first row, with barcode AB1, draws no error. The Butter
        // row draws three, and the repeated Yogurt row draws one, whose message points back to row
        // 4.
        Assert.Equal(new[] { 3, 3, 3, 5 }, rows.Errors.Select(e => e.Row));
        Assert.Contains("ردیف 4", rows.Errors[^1].Message);

        var customers = await Below(host, f => f.ImportCustomersAsync(Book(["نام", "موبایل"], ["Ali", "09124445566"], ["Reza", "9124445566"], ["Sara", "0912"]), true));
        // 9124445566 is read as the same number as row 2's mobile, so it counts as a duplicate.
        // "0912" fails the format rule.
        Assert.Equal(new[] { (3, "این موبایل در ردیف 2 هم آمده است"), (4, "موبایل باید ۱۱ رقم باشد و با ۰۹ شروع شود") },
            customers.Errors.Select(e => (e.Row, e.Message)));
    }

    [Fact]
    public async Task A_file_that_is_no_workbook_lacks_a_required_column_or_has_no_rows_is_refused_whole()
    {
        await using var host = new ShopHost();
        // These files fail as a whole by throwing DomainValidationException instead of returning
        // row errors. The three cases are CSV bytes, a sheet without the name column, and a header
        // followed only by a blank row.
        var refused = new (Func<IDataTransferFacade, Task<ImportResultDto>> Call, string Message)[]
        {
            (f => f.ImportProductsAsync(new MemoryStream("barcode,name"u8.ToArray()), true, All), "فقط فایل xlsx پذیرفته می‌شود"),
            (f => f.ImportSuppliersAsync(Book(["تلفن"], ["0218877"]), true), "ستون «نام» در سطر اول فایل پیدا نشد"),
            (f => f.ImportCustomersAsync(Book(["نام"], [null]), true), "فایل هیچ ردیف داده‌ای ندارد"),
        };
        foreach (var (call, message) in refused)
            Assert.Contains(message, (await Assert.ThrowsAsync<DomainValidationException>(() => Below(host, call))).Message);
    }

    /// <summary>
    /// Each call gets its own scope, which is disposed once the awaited call finishes, so no
    /// tracked database state is shared between calls.
    /// </summary>
    private static async Task<T> Below<T>(ShopHost host, Func<IDataTransferFacade, Task<T>> call)
    {
        await using var scope = host.Scope();
        return await call(scope.ServiceProvider.GetRequiredService<IDataTransferFacade>());
    }

    /// <summary>
    /// An int stays a number and null becomes a blank cell. Everything else is written as text,
    /// which is how "360,000" reaches the importer as a string. The position is reset so the reader
    /// starts at byte 0.
    /// </summary>
    private static MemoryStream Book(params object?[][] rows)
    {
        using var book = new XLWorkbook();
        var sheet = book.Worksheets.Add("Sheet1");
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                sheet.Cell(r + 1, c + 1).Value = rows[r][c] switch { null => Blank.Value, int n => n, var v => v.ToString() };
        var stream = new MemoryStream();
        book.SaveAs(stream);
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// Every row is read to the sheet's last used column, so trailing blanks become "" and the rows
    /// line up. InvariantCulture prints 350000 without separators.
    /// </summary>
    private static List<string[]> Sheet(byte[] xlsx, string name)
    {
        using var book = new XLWorkbook(new MemoryStream(xlsx));
        var sheet = book.Worksheet(name);
        var width = sheet.LastColumnUsed()!.ColumnNumber();
        return sheet.RowsUsed().Select(r => Enumerable.Range(1, width).Select(c => r.Cell(c).Value.ToString(CultureInfo.InvariantCulture)).ToArray()).ToList();
    }

    private static async Task<JsonNode?> Post(HttpClient client, string url, object body)
    {
        var response = await client.PostAsJsonAsync(url, body);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await ShopHost.Json(response))!["result"];
    }

    /// <summary>
    /// Unlike Post, this does not check the status before reading "result".
    /// </summary>
    private static async Task<JsonNode?> Get(HttpClient client, string url) => (await ShopHost.Json(await client.GetAsync(url)))!["result"];
}
