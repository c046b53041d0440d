/*
 * Checks inventory changes end to end: single, bulk and barcode-purchase adjustments, their
 * validation, and transfers between branches. Tests act through the API, or through the transfer
 * facade where the trial's feature gate blocks the API. They then read the Stocks and
 * InventoryTransactions tables straight from the database to see exactly what was written.
 * Products come from CatalogTests.AddProductAsync, whose last argument is the opening stock.
 */
using System.Net;
using System.Net.Http.Json;
using ElsaNix.Web.Application.Dtos.Inventory;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Infrastructure.DbContexts;
using ElsaNix.Web.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using static ElsaNix.Web.Tests.Api.CatalogTests;

namespace ElsaNix.Web.Tests.Api;

public class StockTests
{
    /// <summary>
    /// Snapshots every stock row as (product, branch) → quantity in a fresh scope, so no tracked
    /// entities from earlier requests are read.
    /// </summary>
    private static async Task<Dictionary<(int Product, int Branch), int>> StocksAsync(ShopHost host)
    {
        await using var scope = host.Scope();
        return await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Stocks
            .ToDictionaryAsync(s => (s.ProductId, s.BranchId), s => s.Qty);
    }

    /// <summary>
    /// Returns every inventory transaction in id order, which is the order they were written, as
    /// comparable tuples.
    /// </summary>
    private static async Task<List<(int Product, int Qty, InventoryTransactionReason Reason, int Branch, int? RefId)>> TransactionsAsync(ShopHost host)
    {
        await using var scope = host.Scope();
        return (await scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().InventoryTransactions.OrderBy(t => t.Id).ToListAsync())
            .Select(t => (t.ProductId, t.Qty, t.Reason, t.BranchId, t.RefId)).ToList();
    }

    [Fact]
    public async Task Stock_is_adjusted_one_by_one_in_bulk_and_by_barcode_with_its_inventory_transactions()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        var milk = await AddProductAsync(admin, "شیر", "6260000000012", 10);
        var water = await AddProductAsync(admin, "آب", "ABC-123", 0);

        // Reason 3 writes ManualAdjust and reason 1 writes Purchase, as the transaction assertion
        // below shows.
        await CallAsync(admin.PostAsJsonAsync("/api/Inventory/adjust", new { productId = milk, qty = -1, reason = 3 }));
        // A positive adjustment with reason 1 needs a purchase price.
        await CallAsync(admin.PostAsJsonAsync("/api/Inventory/adjust", new { productId = water, qty = 12, reason = 1, purchasePrice = 45000 }));
        var bulk = await CallAsync(admin.PostAsJsonAsync("/api/Inventory/adjust/bulk", new
        {
            items = new object[] { new { productId = milk, qty = -4, reason = 3 }, new { productId = water, qty = 3, reason = 3, purchasePrice = 50000 } }
        }));
        Assert.Equal("OK", (string)bulk["result"]!);
        // Stock is received by barcode; "ABC-123" resolves to the water product.
        await CallAsync(admin.PostAsJsonAsync("/api/Inventory/purchase/barcodes", new { items = new[] { new { barcode = "ABC-123", qty = 5, purchasePrice = 40000 } } }));

        // Milk: 10 − 1 − 4 = 5. Water: 0 + 12 + 3 + 5 = 20. Everything lands in branch 1.
        Assert.Equal(new Dictionary<(int, int), int> { [(milk, 1)] = 5, [(water, 1)] = 20 }, await StocksAsync(host));
        // Each line writes one transaction with no reference id, in the order sent, and bulk lines
        // are kept separate.
        Assert.Equal(
            [(milk, -1, InventoryTransactionReason.ManualAdjust, 1, null), (water, 12, InventoryTransactionReason.Purchase, 1, null),
             (milk, -4, InventoryTransactionReason.ManualAdjust, 1, null), (water, 3, InventoryTransactionReason.ManualAdjust, 1, null),
             (water, 5, InventoryTransactionReason.Purchase, 1, null)],
            await TransactionsAsync(host));
        var detail = (await CallAsync(admin.GetAsync($"/api/Product/{water}")))["result"]!;
        // The product's purchase price follows the latest receipt (40000), not the earlier 45000
        // or 50000.
        Assert.Equal(40000m, (decimal)detail["purchasePrice"]!);
    }

    [Fact]
    public async Task Stock_adjustments_refuse_zero_unknown_reasons_negative_stock_and_unpriced_receipts_all_or_nothing()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        // Milk starts at 10, which sets the −11 and −6 cases below.
        var milk = await AddProductAsync(admin, "شیر", "6260000000012", 10);

        // Each invalid single adjustment returns 400 with its own message: zero qty, unknown
        // reason 4, 10 − 11 < 0, and a positive manual adjustment with no purchase price.
        foreach (var (request, message) in new (object, string)[]
        {
            (new { productId = milk, qty = 0, reason = 3 }, "تعداد تنظیم موجودی نمی‌تواند صفر باشد"),
            (new { productId = milk, qty = 1, reason = 4, purchasePrice = 1 }, "علت تغییر موجودی نامعتبر است"),
            (new { productId = milk, qty = -11, reason = 3 }, "موجودی منفی مجاز نیست"),
            (new { productId = milk, qty = 2, reason = 3 }, "برای ورودی انبار، قیمت خرید الزامی است."),
        })
            Assert.Equal(message, (string)(await CallAsync(admin.PostAsJsonAsync("/api/Inventory/adjust", request), HttpStatusCode.BadRequest))["message"]!);

        // The second line fails inside the transaction after the first was applied: neither stays.
        var bulk = await CallAsync(admin.PostAsJsonAsync("/api/Inventory/adjust/bulk", new
        {
            items = new[] { new { productId = milk, qty = -6, reason = 3 }, new { productId = milk, qty = -6, reason = 3 } }
        }), HttpStatusCode.BadRequest);
        // The first −6 leaves 4, so the second would reach −2. The message names the negative
        // result, and the first line is rolled back with it.
        Assert.Contains("منجر به موجودی منفی", (string)bulk["message"]!);
        // An unknown barcode fails the whole purchase with 400.
        await CallAsync(admin.PostAsJsonAsync("/api/Inventory/purchase/barcodes", new { items = new[] { new { barcode = "nope", qty = 5, purchasePrice = 1 } } }), HttpStatusCode.BadRequest);

        // Nothing from the refused requests stayed: milk is still 10 and no transaction exists.
        Assert.Equal(10, (await StocksAsync(host))[(milk, 1)]);
        Assert.Empty(await TransactionsAsync(host));
    }

    [Fact]
    public async Task Stock_moves_between_branches_of_a_seller_below_the_gate_that_the_trial_keeps_closed()
    {
        await using var host = new ShopHost();
        var admin = await host.AdminAsync();
        var milk = await AddProductAsync(admin, "شیر", "6260000000012", 10);
        // The trial plan gates transfers at the API, so this call gets 403 before branch 2 is even
        // checked.
        var refused = await CallAsync(admin.PostAsJsonAsync("/api/Inventory/transfer",
            new { toBranchId = 2, items = new[] { new { productId = milk, qty = 5 } } }), HttpStatusCode.Forbidden);
        Assert.Equal("FEATURE_NOT_IN_PLAN", (string)refused["result"]!["code"]!);

        // Below the gate, branches are added straight through the repository, since the branch
        // facade would refuse them under the trial cap.
        await using var scope = host.Scope();
        var branches = scope.ServiceProvider.GetRequiredService<IBranchRepository>();
        var second = new Branch { SellerId = 1, Name = "شعبه ۲" };
        branches.Add(second);
        var closed = new Branch { SellerId = 1, Name = "بسته", IsActive = false };
        branches.Add(closed);
        await branches.SaveChangesAsync(default);
        var transfers = scope.ServiceProvider.GetRequiredService<IStockTransferFacade>();
        // The admin's scope carries only home seller and branch, which lets it choose a source
        // branch.
        var adminScope = new RequestScopeModel { HomeSellerId = 1, HomeBranchId = 1 };
        // Each move sends two milk lines (qty and 1), so they must be summed: Move(x, 5) moves 6.
        StockTransferRequestDto Move(int to, int qty, int? from = null) =>
            new() { FromBranchId = from, ToBranchId = to, Items = [new() { ProductId = milk, Qty = qty }, new() { ProductId = milk, Qty = 1 }] };

        // The admin sees all three of seller 1's branches, the closed one included.
        Assert.Equal(3, (await transfers.GetBranchesAsync(adminScope)).Count);
        await transfers.TransferAsync(Move(second.Id, 5), adminScope);
        // 10 − 6 = 4 stays in branch 1 and 6 arrives in the second branch.
        Assert.Equal(new Dictionary<(int, int), int> { [(milk, 1)] = 4, [(milk, second.Id)] = 6 }, await StocksAsync(host));
        // The two lines are merged into one pair of transactions, each pointing at the other
        // branch through RefId.
        Assert.Equal(
            [(milk, -6, InventoryTransactionReason.TransferOut, 1, second.Id), (milk, 6, InventoryTransactionReason.TransferIn, second.Id, 1)],
            await TransactionsAsync(host));

        // Each refused move throws a DomainValidationException whose message contains the expected
        // fragment.
        foreach (var (request, user, message) in new[]
        {
            (Move(second.Id, 4), adminScope, "کافی نیست (موجود: 4)"),
            (Move(1, 1), adminScope, "نمی‌توانند یکی باشند"),
            (Move(closed.Id, 1), adminScope, "غیرفعال"),
            (Move(1, 1, from: second.Id), new RequestScopeModel { SellerId = 1, BranchId = 1 }, "فقط از شعبه‌ی خودتان"),
        })
            Assert.Contains(message, (await Assert.ThrowsAsync<DomainValidationException>(() => transfers.TransferAsync(request, user))).Message);
        // None of the refused moves wrote a transaction: only the first pair exists.
        Assert.Equal(2, (await TransactionsAsync(host)).Count);
    }
}
