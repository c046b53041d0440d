using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Sales;
using ElsaNix.Web.Domain.Payments;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace ElsaNix.Web.API.Platform;

public sealed class OnlineOrderWorkflow
{
    private readonly ApplicationDbContext _db;
    private readonly IInvoiceService _invoices;
    private readonly ISaleReturnService _returns;

    public OnlineOrderWorkflow(ApplicationDbContext db, IInvoiceService invoices, ISaleReturnService returns)
    {
        _db = db;
        _invoices = invoices;
        _returns = returns;
    }

    /// <summary>How long a placed order holds its stock for payment.</summary>
    public static readonly TimeSpan ReservationTime = TimeSpan.FromMinutes(30);

    private DbSet<OnlineOrderRequest> Orders => _db.Set<OnlineOrderRequest>();

    public Task<bool> ManagesInvoice(int invoiceId, RequestScopeModel scope, CancellationToken ct)
        => Orders.AnyAsync(x => x.InvoiceId == invoiceId && (scope.BranchId == 0 || x.BranchId == scope.BranchId), ct);

    public async Task<bool> Transition(
        Guid id, string caseId, RequestScopeModel scope, OnlineOrderStatus target,
        string actor, string? reference, decimal? amount, CancellationToken ct,
        string? authority = null, IPaymentGateway? gateway = null)
    {
        // The transaction with the UPDLOCK read in GetLocked makes concurrent transitions on the
        // same order wait for each other until commit or rollback.
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        var order = await GetLocked(id, ct);
        if (order is null || order.CaseId != caseId)
            return false;
        // A refund request must pass an amount of exactly 0. A null amount also compares unequal
        // to 0 and is rejected.
        if (target == OnlineOrderStatus.RefundPending)
        {
            if (amount != 0)
                return false;
            // Repeating the call while your own lease is still live returns true and changes
            // nothing.
            if (order.Status == OnlineOrderStatus.RefundPending && order.RefundAttemptBy == actor
                && order.RefundLeaseUntil > DateTimeOffset.UtcNow)
                return true;
            // A live lease held by another actor blocks the request.
            if (order.RefundLeaseUntil > DateTimeOffset.UtcNow)
                return false;
            // Reserved stock is released only while the order still holds it: once paid, its
            // invoice has taken the reserved units from stock.
            if (order.Status == OnlineOrderStatus.Reserved)
                await Release(order.BranchId, order.Lines.ToArray(), ct);

            order.Status = OnlineOrderStatus.RefundPending;
            order.RefundAttemptBy = actor;
            order.RefundLeaseUntil = DateTimeOffset.UtcNow.AddMinutes(10);
            order.RefundCompletedUtc = null;
            order.AuditCode = null;
            order.Version++;
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return true;
        }
        if (target is OnlineOrderStatus.Paid or OnlineOrderStatus.PaidUnverified)
        {
            // The refunded path requires a completed refund, an amount, and completion within the
            // last 10 minutes.
            var refunding = order.Status == OnlineOrderStatus.RefundPending
                || (order.Status == OnlineOrderStatus.PaymentMismatch && order.LinkedReturnId.HasValue);
            var refunded = refunding && order.RefundCompletedUtc.HasValue;
            if ((order.Status != OnlineOrderStatus.Reserved && order.Status != OnlineOrderStatus.PaidUnverified && !refunded)
                || refunded && (!amount.HasValue || order.RefundCompletedUtc!.Value < DateTimeOffset.UtcNow.AddMinutes(-10)))
                return false;
            // Branch scope is checked before a provider round-trip. Without a gateway or authority,
            // the shop marks the order paid by hand under its own reference, once its bank has
            // confirmed the payment (OnlineOrderRequestsController).
            if (order.Status == OnlineOrderStatus.Reserved && scope.BranchId != 0 && order.BranchId != scope.BranchId)
                return false;
            if (order.Status == OnlineOrderStatus.Reserved && (authority is not null || gateway is not null))
            {
                // The authority must match the stored one ordinally, so a callback for a different
                // checkout fails.
                if (authority is null || order.GatewayAuthority is null
                    || !authority.Equals(order.GatewayAuthority, StringComparison.Ordinal) || gateway is null)
                    return false;
                // The provider reference replaces the caller's reference. It must be 4 to 40 ASCII
                // digits.
                // The gateway verifies this authority for the order's amount itself.
                var result = await gateway.VerifyAsync((long)order.Total, authority, ct);
                if (!result.Ok || !result.RefId!.All(char.IsAsciiDigit) || result.RefId!.Length is < 4 or > 40)
                    return false;
                reference = result.RefId;
            }
            // A repeated call on an unverified payment must carry the same reference it was first
            // recorded with.
            if (order.Status == OnlineOrderStatus.PaidUnverified
                && order.GatewayReference != null
                && !order.GatewayReference.Equals(reference, StringComparison.Ordinal))
                return false;
            if (order.Status == OnlineOrderStatus.RefundPending && string.IsNullOrWhiteSpace(reference))
                return false;
            // A refunded order creates no new invoice. Its original invoice, keyed by the order id
            // (ClientInvoiceId), must already be saved.
            if (refunded && !await _db.Set<Invoice>().AnyAsync(x => x.ClientInvoiceId == id
                    && (scope.BranchId == 0 || x.BranchId == scope.BranchId), ct))
                return false;
            // An invoice is created only when coming from Reserved, in the order's branch, keyed by the
            // order id so a repeated call finds the same invoice. The reservation is released
            // first: the sale itself takes those units from stock.
            if (!refunded && order.Status != OnlineOrderStatus.PaidUnverified)
            {
                await Release(order.BranchId, order.Lines.ToArray(), ct);
                var sellerId = await _db.Branches.Where(b => b.Id == order.BranchId).Select(b => b.SellerId).SingleAsync(ct);
                int invoiceId;
                try
                {
                    invoiceId = await _invoices.CreateAsync(new InvoiceCreateModel
                    {
                        SellerId = sellerId,
                        BranchId = order.BranchId,
                        ClientInvoiceId = id,
                        Discount = order.Discount,
                        DeliveryCharge = order.DeliveryCharge,
                        Items = order.Lines.Select(x => new InvoiceItemCreateModel
                            { ProductId = x.ProductId, Qty = x.Quantity }).ToList(),
                        Payments = [new InvoicePaymentCreateModel { Method = PaymentMethod.Card, Amount = order.Total, Reference = reference }]
                    }, scope, ct);
                }
                // On failure the method returns before commit, so disposing the transaction rolls
                // it back.
                catch (DomainValidationException)
                {
                    order.AuditCode = "INVOICE_CREATE_FAILED";
                    await _db.SaveChangesAsync(ct);
                    return false;
                }
                order.InvoiceId = invoiceId;
            }
            order.Status = target;
            order.GatewayReference = reference;
            order.PaidUtc = DateTimeOffset.UtcNow;
            order.AuditCode = null;
            order.Version++;
            var recorded = await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            // The refunded path counts as success even when nothing was saved.
            return recorded > 0 || refunded;
        }
        if (target is OnlineOrderStatus.Reserved or OnlineOrderStatus.Shipped or OnlineOrderStatus.Delivered)
        {
            // A placed order reserves its lines in its branch until ExpiresUtc, and stays Requested
            // when stock is short. A paid order ships with its tracking code (the courier's or the
            // post's reference), and a paid or shipped one is delivered.
            var allowed = target switch
            {
                OnlineOrderStatus.Reserved => order.Status == OnlineOrderStatus.Requested
                    && await Reserve(order.BranchId, order.Lines, ct),
                OnlineOrderStatus.Shipped => order.Status == OnlineOrderStatus.Paid && !string.IsNullOrWhiteSpace(reference),
                _ => order.Status is OnlineOrderStatus.Paid or OnlineOrderStatus.Shipped
            };
            if (!allowed)
                return false;
            if (target == OnlineOrderStatus.Reserved)
                order.ExpiresUtc = DateTimeOffset.UtcNow.Add(ReservationTime);
            if (target == OnlineOrderStatus.Shipped)
                order.TrackingCode = reference;
            order.Status = target;
            order.Version++;
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return true;
        }
        if (target is OnlineOrderStatus.Cancelled or OnlineOrderStatus.Expired)
        {
            // Only an open order can be cancelled or expire, and its reservations are released. An
            // order left Requested holds none; the shop can still cancel it.
            if (order.Status != OnlineOrderStatus.Reserved
                && !(target == OnlineOrderStatus.Cancelled && order.Status == OnlineOrderStatus.Requested))
                return false;
            if (order.Status == OnlineOrderStatus.Reserved)
                await Release(order.BranchId, order.Lines.ToArray(), ct);
        }
        else if (target == OnlineOrderStatus.Resolved && actor == "admin"
            && order.Status == OnlineOrderStatus.PaymentMismatch)
        {
            if (string.IsNullOrWhiteSpace(reference))
                return false;
            // Only the literal actor "admin" can resolve a mismatch, and only with a non-blank
            // reference.
            order.ResolvedBy = actor;
        }
        else
            return false;
        // Both branches clear the refund link and lease, so a later refund starts fresh.
        order.Status = target;
        order.GatewayReference = reference;
        order.PaidUtc = DateTimeOffset.UtcNow;
        order.AuditCode = null;
        order.LinkedReturnId = null;
        order.RefundAttemptBy = null;
        order.RefundLeaseUntil = null;
        order.RefundCompletedUtc = null;
        order.Version++;
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return true;
    }

    public async Task<string?> StartGateway(
        Guid id, string caseId, IPaymentGateway gateway, string callback, CancellationToken ct)
    {
        await using var tx = await _db.Database.BeginTransactionAsync(ct);
        var order = await GetLocked(id, ct);
        string? redirect = null;
        if (order != null && order.CaseId == caseId && order.Status == OnlineOrderStatus.Reserved
            && !(order.ExpiresUtc <= DateTimeOffset.UtcNow)
            && GatewayAmount(order.Total))
        {
            // A stored redirect is reused only when the sandbox gateway pairs with a "TEST-"
            // authority, or a real gateway with a non-"TEST-" one. On a mismatch the method
            // returns null and makes no new request.
            if (order.GatewayRedirectUrl is not null)
                redirect = (gateway is PilotPaymentGateway) == (order.GatewayAuthority?.StartsWith("TEST-", StringComparison.Ordinal) == true)
                    ? order.GatewayRedirectUrl : null;
            else
            {
            var started = await gateway.RequestAsync((long)order.Total, callback, "خرید از فروشگاه", ct);
            // On failure nothing is committed and the method returns null.
            if (started.Ok && started.Authority.Length <= 100 && started.RedirectUrl.Length <= 300)
            {
                order.GatewayAuthority = started.Authority;
                order.GatewayRedirectUrl = started.RedirectUrl;
                await _db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
                redirect = order.GatewayRedirectUrl;
            }
            }
        }
        return redirect;
    }

    private Task<OnlineOrderRequest?> GetLocked(Guid id, CancellationToken ct)
        => Orders.FromSqlInterpolated($"SELECT * FROM [Sales].[OnlineOrderRequests] WITH (UPDLOCK) WHERE [Id] = {id}").SingleOrDefaultAsync(ct);

    /// <summary>
    /// The amount must be whole, at least 15000 and fit in a long. For example, 15000.5 is
    /// rejected.
    /// </summary>
    private static bool GatewayAmount(decimal amount)
        => amount >= 15000 && amount <= long.MaxValue && amount == decimal.Truncate(amount);

    /// <summary>
    /// Each line is reserved only while the branch's unreserved stock covers it, the rule sales keep
    /// (ProductRepository.TryChangeStockAsync). On a short line it returns false, and the caller's
    /// transaction, left uncommitted, undoes the lines before it.
    /// </summary>
    private async Task<bool> Reserve(int branchId, List<OnlineOrderItem> lines, CancellationToken ct)
    {
        foreach (var line in lines)
            if (await _db.Database.ExecuteSqlInterpolatedAsync($@"
UPDATE Inventory.Stocks SET ReservedOnlineQty = ReservedOnlineQty + {line.Quantity}
WHERE ProductId = {line.ProductId} AND BranchId = {branchId} AND Qty - ReservedOnlineQty >= {line.Quantity};", ct) == 0)
                return false;
        return true;
    }

    private async Task Release(int branchId, OnlineOrderItem[] lines, CancellationToken ct)
    {
        foreach (var line in lines)
        {
            for (var attempt = 0; attempt < 5; attempt++)
            {
                // When several stock rows match, the one with the highest quantity takes the
                // release.
                var stock = await _db.Stocks.Where(x => x.BranchId == branchId && x.ProductId == line.ProductId)
                    .OrderByDescending(x => x.Qty).FirstOrDefaultAsync(ct);
                // A product with no stock row is skipped.
                if (stock is null)
                    break;
                try
                {
                    stock.ReservedOnlineQty -= line.Quantity;
                    await _db.SaveChangesAsync(ct);
                    break;
                }
                catch (DbUpdateConcurrencyException) when (attempt != 4)
                { }
            }
        }
    }
}
