/*
 * Moves stock of one or more products from a source branch to a destination branch of the same
 * seller, and records each move as a pair of inventory ledger entries. TransferAsync validates the
 * request, resolves the source branch from the caller's scope through ResolveSourceBranch, merges
 * repeated products and checks stock before any change. It then adjusts both branches' stock and
 * writes the ledger inside one unit-of-work transaction that is rolled back on any failure.
 * GetBranchesAsync applies the same scope rule to list the branches a caller can see.
 */
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Inventory;
using ElsaNix.Web.Domain.Repositories.Inventory;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

public class StockTransferService : IStockTransferService
{
    private readonly IProductRepository _productRepo;
    private readonly IInventoryTransactionRepository _invTransRepo;
    private readonly IBranchRepository _branchRepo;
    private readonly IUnitOfWork _uow;

    public StockTransferService(
        IProductRepository productRepo,
        IInventoryTransactionRepository invTransRepo,
        IBranchRepository branchRepo,
        IUnitOfWork uow)
    {
        _productRepo = productRepo;
        _invTransRepo = invTransRepo;
        _branchRepo = branchRepo;
        _uow = uow;
    }

    public async Task TransferAsync(StockTransferModel model, RequestScopeModel scope,
        CancellationToken ct = default)
    {
        if (model?.Items == null || model.Items.Count == 0)
            throw new DomainValidationException("هیچ کالایی برای انتقال انتخاب نشده است");
        if (model.Items.Any(i => i.Qty <= 0))
            throw new DomainValidationException("تعداد هر قلم انتقال باید بیشتر از صفر باشد");

        // A scoped caller can only transfer from its own branch, so the source may differ from
        // model.FromBranchId.
        var fromId = ResolveSourceBranch(model.FromBranchId, scope);
        if (fromId == model.ToBranchId)
            throw new DomainValidationException("شعبه‌ی مبدأ و مقصد نمی‌توانند یکی باشند");

        var fromBranch = await _branchRepo.GetByIdAsync(fromId, ct)
                         ?? throw new DomainValidationException("شعبه‌ی مبدأ یافت نشد");
        var toBranch = await _branchRepo.GetByIdAsync(model.ToBranchId, ct)
                       ?? throw new DomainValidationException("شعبه‌ی مقصد یافت نشد");
        if (!toBranch.IsActive)
            throw new DomainValidationException("شعبه‌ی مقصد غیرفعال است");
        if (fromBranch.SellerId != toBranch.SellerId)
            throw new DomainValidationException("انتقال فقط بین شعبه‌های یک فروشنده ممکن است");

        // Repeated lines for one product are summed, so items (product 5, qty 2) and (product 5,
        // qty 3) become a single entry 5 → 5.
        var quantities = model.Items
            .GroupBy(i => i.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.Qty));

        var products = (await _productRepo.GetByIdsAsync(quantities.Keys, ct)).ToDictionary(p => p.Id);
        foreach (var productId in quantities.Keys)
        {
            if (!products.ContainsKey(productId))
                throw new DomainValidationException($"کالای {productId} یافت نشد");
        }

        // Products with no stock row count as 0 here, so a request for any positive quantity of
        // them fails.
        var stock = await _productRepo.GetBranchStockAsync(fromBranch.Id, quantities.Keys, ct);
        foreach (var (productId, qty) in quantities)
        {
            if (stock.GetValueOrDefault(productId) < qty)
                throw new DomainValidationException(
                    NotEnough(products[productId], stock.GetValueOrDefault(productId)));
        }

        var lines = new List<InventoryTransaction>();

        // Everything up to this point only reads and validates; stock and ledger are changed only
        // after the transaction begins.
        await _uow.BeginTransactionAsync(ct);
        try
        {
            // Products are handled in ascending id order and, within a product, the lower branch
            // id first, so every transfer changes stock rows in the same fixed order.
            foreach (var (productId, qty) in quantities.OrderBy(x => x.Key))
            {
                foreach (var step in new[] { (fromBranch.Id, -qty), (toBranch.Id, qty) }
                             .OrderBy(s => s.Item1))
                {
                    var (branchId, delta) = step;
                    // A failed decrement is reported as insufficient stock with no count, while a
                    // failed increment at the destination is reported as a missing product.
                    if (!await _productRepo.TryChangeStockAsync(productId, branchId, delta, ct))
                        throw new DomainValidationException(delta < 0
                            ? NotEnough(products[productId], null)
                            : $"کالای {productId} یافت نشد");
                }

                // Each product gets a TransferOut line at the source with a negative quantity and
                // a TransferIn line at the destination; RefId on each points to the other branch.
                lines.Add(new InventoryTransaction
                {
                    ProductId = productId,
                    Qty = -qty,
                    Reason = InventoryTransactionReason.TransferOut,
                    SellerId = fromBranch.SellerId,
                    BranchId = fromBranch.Id,
                    RefId = toBranch.Id
                });
                lines.Add(new InventoryTransaction
                {
                    ProductId = productId,
                    Qty = qty,
                    Reason = InventoryTransactionReason.TransferIn,
                    SellerId = toBranch.SellerId,
                    BranchId = toBranch.Id,
                    RefId = fromBranch.Id
                });
            }

            await _invTransRepo.AddRangeAsync(lines, ct);
            await _uow.SaveChangesAsync(ct);
            await _uow.CommitAsync(ct);
        }
        catch
        {
            // Rolls back the stock changes for every product, then rethrows the original exception
            // to the caller.
            await _uow.RollbackAsync(ct);
            throw;
        }
    }

    public Task<List<Branch>> GetBranchesAsync(RequestScopeModel scope, CancellationToken ct = default)
    {
        // A scope with both SellerId and BranchId at 0 sees branches of all sellers; any other
        // scope sees only its seller's branches.
        if (scope.SellerId == 0 && scope.BranchId == 0)
            return _branchRepo.GetAllWithSellerAsync(ct);

        return _branchRepo.GetBySellerAsync(scope.SellerId, ct);
    }

    private static int ResolveSourceBranch(int? requested, RequestScopeModel scope)
    {
        if (scope.SellerId == 0 && scope.BranchId == 0)
        {
            // For an unscoped caller the requested branch wins, otherwise the home branch; if both
            // are missing the value is 0 and the call throws.
            var branchId = requested ?? scope.HomeBranchId.GetValueOrDefault();
            if (branchId <= 0)
                throw new DomainValidationException("شعبه‌ی مبدأ مشخص نیست");
            return branchId;
        }

        // A scoped caller may omit the source or repeat its own branch id; naming any other branch
        // throws.
        if (requested.HasValue && requested.Value != scope.BranchId)
            throw new DomainValidationException("فقط از شعبه‌ی خودتان می‌توانید موجودی منتقل کنید");
        return scope.BranchId;
    }

    /// <summary>
    /// Passing null omits the available count from the message, used when only the failed stock
    /// change is known.
    /// </summary>
    private static string NotEnough(Product product, int? available)
        => available == null
            ? $"موجودی کالای '{product.Name}' در شعبه‌ی مبدأ کافی نیست"
            : $"موجودی کالای '{product.Name}' در شعبه‌ی مبدأ کافی نیست (موجود: {available})";
}
