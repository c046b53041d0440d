/*
 * Turns a point-of-sale request into an invoice and reads the till settings for the current
 * seller. CreateSaleAsync checks that items were sent, then looks up all distinct barcodes in one
 * product query. It builds an invoice creation model whose lines reference product ids, with no
 * client price copied in, and passes it to the invoice service, returning that service's int
 * result. GetSettingsAsync picks a seller from the request scope and reads tax, duty and cashier
 * discount limits from it, using fixed defaults when no seller is found.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Mappings;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Sales;
using ElsaNix.Web.Domain.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace ElsaNix.Web.Application.Facades
{
    public class POSFacade : IPOSFacade
    {
        private readonly IProductService _productService;
        private readonly IInvoiceService _invoiceService;
        private readonly ISellerService _sellerService;
        private readonly ILogger<POSFacade> _logger;

        public POSFacade(IProductService productService, IInvoiceService invoiceService,
            ISellerService sellerService, ILogger<POSFacade> logger)
        {
            _productService = productService;
            _invoiceService = invoiceService;
            _sellerService = sellerService;
            _logger = logger;
        }

        public async Task<int> CreateSaleAsync(PosSaleRequestDto dto, RequestScopeModel scope,
            CancellationToken ct = default)
        {
            // A null or empty item list is rejected before any product query runs.
            if (dto.Items == null || dto.Items.Count == 0)
                throw new DomainValidationException("هیچ آیتمی ارسال نشده است");

            // قیمت سرور مرجع است — همهٔ بارکدها یک‌جا (بدون N+۱)
            var barcodes = dto.Items.Select(i => i.Barcode)
                .Where(b => !string.IsNullOrWhiteSpace(b))
                .Distinct()
                .ToList();
            // Blank barcodes are dropped and duplicates merged, so items with barcodes "A", "A"
            // and " " query only "A".
            var products = await _productService.GetByBarcodesAsync(barcodes, ct);
            // The lookup map assumes the returned products have distinct barcodes, since
            // ToDictionary throws on a repeated key.
            var productMap = products.ToDictionary(p => p.Barcode);

            // The item projection runs inside this initializer because of ToList, so an unknown
            // barcode throws before the invoice service is called. A whitespace barcode was left
            // out of the query, so it also fails the map lookup with the not-found error.
            var request = new InvoiceCreateModel
            {
                ClientInvoiceId = dto.ClientInvoiceId,
                CustomerId = dto.CustomerId,
                Discount = dto.Discount,
                Payments = dto.Payments.ToModel(),
                Items = dto.Items.Select(it =>
                {
                    // قیمت سرور مرجع است: UnitPrice کلاینت نادیده گرفته می‌شود
                    if (!productMap.TryGetValue(it.Barcode, out var product))
                        throw new DomainValidationException($"کالا با بارکد '{it.Barcode}' یافت نشد");
                    // A differing client price only produces a warning and the sale continues. For
                    // example, a client price of 9000 against a product price of 10000 logs both
                    // values, and the line keeps just the product id.
                    if (it.UnitPrice.HasValue && it.UnitPrice.Value != product.Price)
                        _logger.LogWarning(
                            "[POS.Sale] Ignored client UnitPrice {ClientPrice} for barcode {Barcode}; product price {ProductPrice} used",
                            it.UnitPrice.Value, it.Barcode, product.Price);

                    // No price field is set on the line; only the product id, quantity and the
                    // line's own discount are passed on.
                    return new InvoiceItemCreateModel
                    {
                        ProductId = product.Id,
                        Qty = it.Qty,
                        Discount = it.Discount
                    };
                }).ToList()
            };

            return await _invoiceService.CreateAsync(request, scope, ct);
        }

        public async Task<PosSettingsResponseDto> GetSettingsAsync(RequestScopeModel scope,
            CancellationToken ct = default)
        {
            // A zero SellerId falls back to HomeSellerId, and to 0 when that is null. For example,
            // SellerId 0 with HomeSellerId 5 gives 5.
            var sellerId = scope.SellerId != 0 ? scope.SellerId : scope.HomeSellerId ?? 0;
            // A seller id of 0 or less skips the lookup and leaves seller null.
            var seller = sellerId > 0 ? await _sellerService.GetByIdAsync(sellerId, ct) : null;
            // A missing seller yields 0 tax and 0 duty. MaxDiscountPercent is null unless the
            // scope is discount-limited; in that case it is the seller's cashier cap, or 100 when
            // the seller or its cap is missing.
            return new PosSettingsResponseDto
            {
                TaxPercent = seller?.TaxPercent ?? 0m,
                DutyPercent = seller?.DutyPercent ?? 0m,
                MaxDiscountPercent = scope.DiscountLimited ? (seller?.CashierMaxDiscountPercent ?? 100m) : null
            };
        }
    }
}
