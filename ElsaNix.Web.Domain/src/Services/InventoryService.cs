/*
 * Adjusts per-branch product stock for one item or a batch and records each adjustment as an
 * inventory transaction. Both entry points take seller and branch from the request scope and
 * validate before writing. Inside one unit-of-work transaction they then apply each stock change
 * through ApplyStockAsync, add the transaction rows and save once. Any failure rolls back and
 * rethrows. IsInbound decides whether a change is a priced receipt or a conditional change.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Extensions;
using ElsaNix.Web.Domain.Repositories.Inventory;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Inventory;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services
{
    public class InventoryService(
        IProductRepository productRepo,
        IInventoryTransactionRepository invTransRepo,
        IUnitOfWork uow) : IInventoryService
    {
        private readonly IProductRepository _products = productRepo;
        private readonly IInventoryTransactionRepository _transactions = invTransRepo;

        public async Task AdjustAsync(InventoryAdjustItemModel model, RequestScopeModel scope, CancellationToken ct = default)
        {
            (int sellerId, int branchId) = scope.RequireEffectiveIds();

            // A positive quantity adds stock and a negative one removes it; a zero quantity is
            // refused because it would change nothing.
            if (model.Qty == 0)
                throw new DomainValidationException("تعداد تنظیم موجودی نمی‌تواند صفر باشد");

            var product = await _products.GetByIdAsync(model.ProductId, ct)
                ?? throw new DomainValidationException("کالا یافت نشد");

            // An inbound receipt records its own purchase price.
            bool isInbound = IsInbound(model.Qty, model.Reason);

            if (isInbound)
            {
                // The pattern rejects a missing price as well as a zero or negative one, so
                // ApplyStockAsync can later read the price's value for every inbound item.
                if (model.PurchasePrice is null or <= 0)
                {
                    throw new DomainValidationException(
                        "برای ورودی انبار، قیمت خرید الزامی است.");
                }
            }

            // Reject an obvious negative result before mutating anything. A missing
            // branch-stock row reads as zero.
            if (!isInbound && (await _products.GetBranchStockAsync(branchId, [product.Id], ct)).GetValueOrDefault(product.Id) + model.Qty < 0)
            {
                // Example: with branch stock 2 and Qty -3, 2 + (-3) = -1, so the adjustment is
                // refused here. This read happens outside the transaction, so ApplyStockAsync
                // still makes a conditional change that refuses a negative result.
                throw new DomainValidationException("موجودی منفی مجاز نیست");
            }

            var trans = new InventoryTransaction
            {
                ProductId = product.Id,
                Qty = model.Qty,
                Reason = model.Reason,
                RefId = model.RefId,
                SellerId = sellerId,
                BranchId = branchId
            };

            // The stock change and the transaction row are saved by one SaveChangesAsync and
            // committed together, so neither is kept without the other.
            await uow.BeginTransactionAsync(ct);
            try
            {
                await ApplyStockAsync(product, branchId, model.Qty, isInbound, model.PurchasePrice, ct);

                _transactions.Add(trans);
                await uow.SaveChangesAsync(ct);

                await uow.CommitAsync(ct);
            }
            catch
            {
                await uow.RollbackAsync(ct);
                throw;
            }
        }

        /// <summary>
        /// Unlike AdjustAsync, this path does no up-front negative-stock read. A removal that would
        /// go negative is caught by ApplyStockAsync inside the transaction, and the rollback then
        /// undoes every item already applied.
        /// </summary>
        public async Task AdjustBulkAsync(InventoryAdjustBulkModel model, RequestScopeModel scope, CancellationToken ct = default)
        {
            if (model?.Items == null || model.Items.Count == 0)
                throw new DomainValidationException("آیتمی برای تنظیم موجودی ارسال نشده است");

            (int sellerId, int branchId) = scope.RequireEffectiveIds();

            // Validate the WHOLE batch before mutating anything — every referenced
            // product must exist, and no item may have a zero quantity or an inbound
            // receipt without a purchase price (the same rule the single-item path
            // applies). The transaction + rollback below then guard against partial
            // failure.
            var productIds = model.Items.Select(i => i.ProductId).Distinct().ToList();
            var products = await _products.GetByIdsAsync(productIds, ct);
            var productMap = products.ToDictionary(p => p.Id);

            foreach (var item in model.Items)
            {
                if (!productMap.TryGetValue(item.ProductId, out var product))
                    throw new DomainValidationException(
                        $"کالا با شناسه {item.ProductId} یافت نشد");

                if (item.Qty == 0)
                    throw new DomainValidationException("تعداد هر آیتم باید غیر صفر باشد");

                // Same inbound rule as the single-item path: Qty 10 with reason Purchase needs a
                // positive price, while Qty 10 with a reason other than Purchase or ManualAdjust
                // is not inbound and needs none.
                if (IsInbound(item.Qty, item.Reason) && (item.PurchasePrice is null or <= 0))
                {
                    throw new DomainValidationException(
                        $"برای ورودی کالا '{product.Name}' قیمت خرید الزامی است.");
                }
            }

            // Transaction rows are built before the transaction starts and are added only after
            // every stock change has succeeded.
            var trans = model.Items.Select(it => new InventoryTransaction
            {
                ProductId = it.ProductId,
                Qty = it.Qty,
                Reason = it.Reason,
                RefId = it.RefId,
                SellerId = sellerId,
                BranchId = branchId
            }).ToList();

            await uow.BeginTransactionAsync(ct);
            try
            {
                foreach (var item in model.Items)
                {
                    await ApplyStockAsync(productMap[item.ProductId], branchId,
                        item.Qty, IsInbound(item.Qty, item.Reason), item.PurchasePrice, ct);
                }

                await _transactions.AddRangeAsync(trans, ct);
                await uow.SaveChangesAsync(ct);

                await uow.CommitAsync(ct);
            }
            catch
            {
                await uow.RollbackAsync(ct);
                throw;
            }
        }

        /// <summary>
        /// Only a positive quantity with reason Purchase or ManualAdjust counts as inbound. A
        /// negative ManualAdjust such as -4 is a removal, and a positive quantity with any other
        /// reason goes through the conditional change.
        /// </summary>
        private static bool IsInbound(int qty, InventoryTransactionReason reason)
            => qty > 0 && (reason is InventoryTransactionReason.Purchase or
                                    InventoryTransactionReason.ManualAdjust);

        /// <summary>
        /// One stock change: an inbound receives the quantity at its purchase price into
        /// the branch's stock; any other change is a conditional change that refuses
        /// when it would leave the stock negative.
        /// </summary>
        private async Task ApplyStockAsync(
            Product product, int branchId, int qty, bool isInbound,
            decimal? purchasePrice, CancellationToken ct)
        {
            if (isInbound)
            {
                // The callers refuse an inbound item without a positive price, so Value is always
                // present here. A false result from the receipt is reported as a product-not-found
                // error.
                if (!await _products.ReceiveStockAsync(product.Id, branchId, qty, purchasePrice!.Value, ct))
                    throw new DomainValidationException("کالا یافت نشد");
            }
            else if (!await _products.TryChangeStockAsync(product.Id, branchId, qty, ct))
            {
                throw new DomainValidationException(
                    $"تنظیم موجودی برای '{product.Name}' منجر به موجودی منفی می‌شود");
            }
        }
    }
}
