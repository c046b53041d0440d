using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Sales;

namespace ElsaNix.Web.Domain.Models.Purchasing;

/// <summary>
/// A new purchase invoice. No payments means the whole payable is owed to the supplier; a missing
/// InvoiceDate means today (business day).
/// </summary>
public class PurchaseCreateModel
{
    public int SupplierId { get; set; }
    public string? SupplierInvoiceNo { get; set; }
    public DateTime? InvoiceDate { get; set; }
    public decimal Discount { get; set; }
    public decimal TaxAmount { get; set; }
    public string? Note { get; set; }
    public List<PurchaseItemCreateModel> Items { get; set; } = new();
    public List<InvoicePaymentCreateModel> Payments { get; set; } = new();
}

public class PurchaseItemCreateModel
{
    public int ProductId { get; set; }
    public int Qty { get; set; }
    public decimal UnitPrice { get; set; }
}

/// <summary>A return against one purchase invoice; RefundMethod defaults to supplier credit.</summary>
public class PurchaseReturnCreateModel
{
    public string? Reason { get; set; }
    public PaymentMethod? RefundMethod { get; set; }
    public List<PurchaseReturnItemCreateModel> Items { get; set; } = new();
}

public class PurchaseReturnItemCreateModel
{
    public int PurchaseInvoiceItemId { get; set; }
    public int Qty { get; set; }
}

/// <summary>Purchase list filter: business days From..To, both included, and an optional supplier.</summary>
public class PurchaseFilterModel
{
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public int? SupplierId { get; set; }
}
