/*
 * Carries a request for a new invoice: an optional customer, seller and branch, an invoice-level
 * discount and delivery charge, and the item and payment lists.
 */
namespace ElsaNix.Web.Domain.Models.Sales;

public class InvoiceCreateModel
{
    public int? CustomerId { get; set; }

    public int? SellerId { get; set; }

    public int? BranchId { get; set; }

    public Guid? ClientInvoiceId { get; set; }

    public decimal Discount { get; set; }

    public decimal DeliveryCharge { get; set; }

    /// <summary>
    /// Optional map from int keys to decimal prices; null when the caller sends none.
    /// </summary>
    public IReadOnlyDictionary<int, decimal>? ExpectedUnitPrices { get; set; }

    public List<InvoiceItemCreateModel> Items { get; set; } = new();

    public List<InvoicePaymentCreateModel> Payments { get; set; } = new();
}
