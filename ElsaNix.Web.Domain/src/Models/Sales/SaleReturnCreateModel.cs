/*
 * Requests a return in which each item names an invoice line id and a quantity, with an optional
 * reason and refund method.
 */
using ElsaNix.Web.Domain.Entities.Sales;

namespace ElsaNix.Web.Domain.Models.Sales;

public class SaleReturnCreateModel
{
    public string? Reason { get; set; }

    public PaymentMethod? RefundMethod { get; set; }

    public List<SaleReturnItemCreateModel> Items { get; set; } = new();
}

public class SaleReturnItemCreateModel
{
    public int InvoiceItemId { get; set; }

    public int Qty { get; set; }
}
