/*
 * Turns invoice request DTOs into domain models for the invoice and sale-return services, and
 * turns loaded invoices back into response DTOs. Writes return the int produced by the service,
 * and the scope and cancellation token pass through unchanged. Every read that yields invoices
 * goes through MapAsync. MapAsync first loads the branches of each distinct seller, then builds
 * one nested DTO per invoice with Map, matching the invoice's branch by id. The class holds only
 * its injected services, so calls need no particular order.
 */
using ElsaNix.Web.Application;
using ElsaNix.Web.Application.Dtos;
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Mappings;
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Services.Interfaces;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace ElsaNix.Web.Application.Facades
{
    public class InvoiceFacade : IInvoiceFacade
    {
        /// <summary>
        /// Serves creation and every read, while returns and voids go to _returnService.
        /// </summary>
        private readonly IInvoiceService _service;
        private readonly ISaleReturnService _returnService;
        /// <summary>
        /// Read only by MapAsync, to fill seller and branch names in the response.
        /// </summary>
        private readonly IBranchService _branches;
        private readonly ILogger<InvoiceFacade> _logger;
        public InvoiceFacade(IInvoiceService service, ISaleReturnService returnService, IBranchService branches, ILogger<InvoiceFacade> logger)
        { _service = service; _returnService = returnService; _branches = branches; _logger = logger; }

        public Task<int> CreateAsync(InvoiceCreateRequestDto dto, RequestScopeModel scope, CancellationToken ct = default)
        {
            // Client unit prices are only logged here, with one warning per priced item. If Items
            // is null, nothing is logged.
            foreach (var it in dto.Items?.Where(i => i.UnitPrice.HasValue) ?? Array.Empty<InvoiceItemRequestDto>())
                _logger.LogWarning(
                    "[CreateInvoice] Ignored client UnitPrice {ClientPrice} for product {ProductId}",
                    it.UnitPrice, it.ProductId);

            // The model is built after the price warnings, so the warnings reflect the raw request
            // DTO.
            var model = dto.ToModel();
            // The caller gets the service's int result as it is.
            return _service.CreateAsync(model, scope, ct);
        }

        public async Task<InvoiceResponseDto> GetAsync(int id, RequestScopeModel scope, CancellationToken ct = default)
        {
            var inv = await _service.GetAsync(id, scope, ct);
            // MapAsync returns one DTO per input invoice in input order, so index 0 is the DTO for
            // inv.
            return (await MapAsync([inv], ct))[0];
        }

        public async Task<InvoiceResponseDto?> FindByNoAsync(string invoiceNo, RequestScopeModel scope, CancellationToken ct = default)
        {
            // Looks up by invoice number instead of id, within the same request scope.
            var inv = await _service.FindByNoAsync(invoiceNo, scope, ct);
            // An unknown number gives null rather than an exception.
            return inv == null ? null : (await MapAsync([inv], ct))[0];
        }

        /// <summary>
        /// The DTO is converted with its ToModel mapping, and the return service's int result is
        /// passed back unchanged.
        /// </summary>
        public Task<int> ReturnAsync(int id, SaleReturnRequestDto dto, RequestScopeModel scope, CancellationToken ct = default)
            => _returnService.ReturnAsync(id, dto.ToModel(), scope, ct);

        /// <summary>
        /// When no refund method is sent, null is passed on. Otherwise the int value is cast to
        /// PaymentMethod.
        /// </summary>
        public Task<int> VoidAsync(int id, InvoiceVoidRequestDto dto, RequestScopeModel scope, CancellationToken ct = default)
            => _returnService.VoidAsync(id, dto.Reason, scope, dto.RefundMethod.HasValue ? (PaymentMethod?)dto.RefundMethod.Value : null, ct);

        public async Task<List<InvoiceResponseDto>> GetDailyAsync(DateTime day, RequestScopeModel scope, CancellationToken ct = default)
        {
            // All invoices of the day are mapped in one call, so the branch lookup runs once per
            // distinct seller rather than once per invoice.
            var list = await _service.GetDailyAsync(day, scope, ct);
            return await MapAsync(list, ct);
        }

        public async Task<string?> GetLastSaleDayAsync(DateTime beforeDay, RequestScopeModel scope, CancellationToken ct = default)
        {
            // The service gets the reference day and scope, and may give no date at all.
            var d = await _service.GetLastSaleDayAsync(beforeDay, scope, ct);
            // The invariant culture keeps the yyyy-MM-dd form fixed whatever the server culture's
            // calendar is. The result is null when the service finds no earlier sale day.
            return d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>The invoices with their seller's and branch's names, read once per seller.</summary>
        private async Task<List<InvoiceResponseDto>> MapAsync(IReadOnlyCollection<Domain.Entities.Sales.Invoice> invoices, CancellationToken ct)
        {
            var branches = new List<Branch>();
            // Distinct keeps first-seen order and the awaits run one after another, so invoices
            // from sellers 5, 5 and 7 cause two GetBySellerAsync calls, for 5 then 7.
            foreach (var sellerId in invoices.Select(i => i.SellerId).Distinct())
                branches.AddRange(await _branches.GetBySellerAsync(sellerId, ct));
            // When no pooled branch has the invoice's BranchId, Map gets null and SellerName and
            // BranchName stay null. When two branches share an id, FirstOrDefault takes the one
            // loaded first. In Map, ReturnedQty sums every return line for that item, voided
            // returns included, so return lines of 2 and 1 give 3.
            return invoices.Select(inv => Map(inv, branches.FirstOrDefault(b => b.Id == inv.BranchId))).ToList();
        }

        /// <summary>
        /// Payments and returns are ordered by Id, while items keep their loaded order. Enums go
        /// out as ints. IsVoided is derived from VoidedAt alone.
        /// </summary>
        private static InvoiceResponseDto Map(Domain.Entities.Sales.Invoice inv, Branch? branch) => new()
        {
            Id = inv.Id, InvoiceNo = inv.InvoiceNo, ClientInvoiceId = inv.ClientInvoiceId,
            SellerName = branch?.Seller.Name, BranchName = branch?.Name,
            CustomerId = inv.CustomerId, CustomerName = inv.Customer?.FullName,
            TotalPrice = inv.TotalPrice, ItemsDiscount = inv.ItemsDiscount, Discount = inv.Discount,
            TaxPercent = inv.TaxPercent, DutyPercent = inv.DutyPercent,
            TaxAmount = inv.TaxAmount, DutyAmount = inv.DutyAmount, DeliveryCharge = inv.DeliveryCharge,
            Payable = inv.Payable, CreatedAt = inv.CreatedAt,
            IsVoided = inv.VoidedAt.HasValue, VoidedAt = inv.VoidedAt, RefundedAmount = inv.RefundedAmount,
            Payments = inv.Payments.OrderBy(p => p.Id).Select(p => new InvoicePaymentDto
            {
                Method = (int)p.Method, Amount = p.Amount, Reference = p.Reference,
                BankName = p.BankName, DueDate = p.DueDate,
                ChequeStatus = p.ChequeStatus.HasValue ? (int?)p.ChequeStatus.Value : null
            }).ToList(),
            Items = inv.Items.Select(i => new InvoiceItemResponseDto
            {
                Id = i.Id, ProductId = i.ProductId, ProductName = i.Product?.Name,
                Qty = i.Qty, UnitPrice = i.UnitPrice, Discount = i.Discount, LineTotal = i.LineTotal,
                TaxAmount = i.TaxAmount, DutyAmount = i.DutyAmount,
                ReturnedQty = inv.Returns.SelectMany(r => r.Items).Where(ri => ri.InvoiceItemId == i.Id).Sum(ri => ri.Qty)
            }).ToList(),
            Returns = inv.Returns.OrderBy(r => r.Id).Select(r => new SaleReturnResponseDto
            {
                Id = r.Id, ReturnNo = r.ReturnNo, IsVoid = r.IsVoid, Reason = r.Reason,
                Amount = r.Amount, RefundMethod = (int)r.RefundMethod, CreatedAt = r.CreatedAt,
                Items = r.Items.Select(ri => new SaleReturnItemResponseDto
                {
                    InvoiceItemId = ri.InvoiceItemId, ProductId = ri.ProductId,
                    ProductName = inv.Items.FirstOrDefault(i => i.Id == ri.InvoiceItemId)?.Product?.Name,
                    Qty = ri.Qty, Amount = ri.Amount
                }).ToList()
            }).ToList()
        };
    }
}
