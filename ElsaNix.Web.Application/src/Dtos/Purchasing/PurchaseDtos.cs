/*
 * Request and response shapes for purchase invoices and their returns. Payment lines reuse
 * InvoicePaymentDto from the sales DTOs, so purchases and sales send payments in the same shape. A
 * return request lists purchase lines by PurchaseInvoiceItemId with a quantity. The purchase
 * response shows each line's ReturnedQty next to the returns recorded against the invoice.
 */
using ElsaNix.Web.Application.Dtos.Sales;

namespace ElsaNix.Web.Application.Dtos.Purchasing;

/// <summary>فاکتور خرید؛ بی InvoiceDate، امروز ثبت می‌شود.</summary>
public class PurchaseCreateRequestDto
{
    public int SupplierId { get; set; }
    public string? SupplierInvoiceNo { get; set; }
    public DateTime? InvoiceDate { get; set; }
    public decimal Discount { get; set; }
    public decimal TaxAmount { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// Items and Payments are nullable lists with no initializer, so an omitted array reaches the
    /// service as null rather than as an empty list.
    /// </summary>
    public List<PurchaseItemRequestDto>? Items { get; set; }
    public List<InvoicePaymentDto>? Payments { get; set; }
}

public class PurchaseItemRequestDto
{
    public int ProductId { get; set; }
    public int Qty { get; set; }
    public decimal UnitPrice { get; set; }
}

/// <summary>برگشت از خرید؛ بی روش، به حساب تأمین‌کننده (نسیه) می‌رود.</summary>
public class PurchaseReturnRequestDto
{
    public string? Reason { get; set; }
    public int? RefundMethod { get; set; }
    /// <summary>
    /// Also nullable with no initializer, so the service receives null when a return request leaves
    /// out its lines.
    /// </summary>
    public List<PurchaseReturnItemRequestDto>? Items { get; set; }
}

public class PurchaseReturnItemRequestDto
{
    public int PurchaseInvoiceItemId { get; set; }
    /// <summary>
    /// Qty is an int, so a return can only be a whole number of units.
    /// </summary>
    public int Qty { get; set; }
}

public class PurchaseResponseDto
{
    public int Id { get; set; }
    public string PurchaseNo { get; set; } = "";
    public int SupplierId { get; set; }
    public string SupplierName { get; set; } = "";
    public string? SupplierInvoiceNo { get; set; }
    /// <summary>
    /// Non-nullable here even though the request's InvoiceDate is optional, so the response always
    /// carries the date that was stored.
    /// </summary>
    public DateTime InvoiceDate { get; set; }
    public int SellerId { get; set; }
    public int BranchId { get; set; }
    public decimal SubTotal { get; set; }
    public decimal Discount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal Payable { get; set; }
    public decimal ReturnedAmount { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// The three response lists start empty, so a purchase with no returns or payments serialises
    /// them as empty arrays rather than null.
    /// </summary>
    public List<PurchaseItemResponseDto> Items { get; set; } = new();
    public List<PurchaseReturnResponseDto> Returns { get; set; } = new();
    public List<InvoicePaymentDto> Payments { get; set; } = new();
}

public class PurchaseItemResponseDto
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string? Barcode { get; set; }
    public int Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public decimal UnitCost { get; set; }
    public int ReturnedQty { get; set; }
}

public class PurchaseReturnResponseDto
{
    public int Id { get; set; }
    public string ReturnNo { get; set; } = "";
    public string? Reason { get; set; }
    public decimal Amount { get; set; }
    public int RefundMethod { get; set; }
    public DateTime CreatedAt { get; set; }
    public List<PurchaseReturnItemResponseDto> Items { get; set; } = new();
}

public class PurchaseReturnItemResponseDto
{
    public int PurchaseInvoiceItemId { get; set; }
    public int ProductId { get; set; }
    public int Qty { get; set; }
    public decimal Amount { get; set; }
}
