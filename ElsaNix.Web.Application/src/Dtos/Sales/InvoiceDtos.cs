/*
 * Sales invoice shapes: a full invoice request by product id, a quick till sale by barcode, the
 * settings the till needs, and the invoice response with its items, payments and returns. Also
 * included are requests for a partial return and for voiding a whole invoice. Both create requests
 * carry an optional ClientInvoiceId and reuse InvoicePaymentDto, which purchase invoices use as
 * well.
 */
namespace ElsaNix.Web.Application.Dtos.Sales;

/// <summary>
/// فاکتور فروش کامل؛ قیمت هر قلم از سرور خوانده می‌شود و UnitPrice کلاینت فقط ثبت لاگ است.
/// </summary>
public class InvoiceCreateRequestDto
{
    /// <summary>
    /// The Invoices table stores ClientInvoiceId under a unique index filtered to non-null values.
    /// Two invoices therefore cannot share one Guid, while any number of invoices may leave it
    /// null.
    /// </summary>
    public Guid? ClientInvoiceId { get; set; }
    public int? CustomerId { get; set; }
    public int? SellerId { get; set; }
    public int? BranchId { get; set; }
    /// <summary>
    /// This invoice-level Discount sits beside each item's own Discount, and the response keeps the
    /// two apart as Discount and ItemsDiscount.
    /// </summary>
    public decimal Discount { get; set; }
    public List<InvoiceItemRequestDto>? Items { get; set; }
    public List<InvoicePaymentDto>? Payments { get; set; }
}

public class InvoiceItemRequestDto
{
    public int ProductId { get; set; }
    public int Qty { get; set; }
    public decimal Discount { get; set; }
    /// <summary>
    /// Nullable, so a client may leave it out; the server reads the price itself.
    /// </summary>
    public decimal? UnitPrice { get; set; }
}

/// <summary>
/// یک پرداخت فاکتور (فروش یا خرید)؛ Method عدد PaymentMethod است و ChequeStatus فقط در پاسخ پر می‌شود.
/// </summary>
public class InvoicePaymentDto
{
    public int Method { get; set; }
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
    public string? BankName { get; set; }
    public DateTime? DueDate { get; set; }
    public int? ChequeStatus { get; set; }
}

/// <summary>فروش سریع صندوق با بارکد.</summary>
public class PosSaleRequestDto
{
    public Guid? ClientInvoiceId { get; set; }
    public int? CustomerId { get; set; }
    public decimal Discount { get; set; }
    public List<PosSaleItemRequestDto> Items { get; set; }
    public List<InvoicePaymentDto>? Payments { get; set; }
}

public class PosSaleItemRequestDto
{
    public string Barcode { get; set; } = "";
    public int Qty { get; set; }
    public decimal Discount { get; set; }
    public decimal? UnitPrice { get; set; }
}

/// <summary>MaxDiscountPercent فقط برای صندوق‌دار با سقف تخفیف پر است.</summary>
public class PosSettingsResponseDto
{
    public decimal TaxPercent { get; set; }
    public decimal DutyPercent { get; set; }
    /// <summary>
    /// The Sellers table stores TaxPercent, DutyPercent and CashierMaxDiscountPercent as
    /// decimal(18,2), which keeps two decimal places.
    /// </summary>
    public decimal? MaxDiscountPercent { get; set; }
}

public class InvoiceResponseDto
{
    public int Id { get; set; }
    public string InvoiceNo { get; set; } = "";
    public Guid? ClientInvoiceId { get; set; }
    public string? SellerName { get; set; }
    public string? BranchName { get; set; }
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public decimal TotalPrice { get; set; }
    public decimal ItemsDiscount { get; set; }
    public decimal Discount { get; set; }
    /// <summary>
    /// The Invoices table has its own TaxPercent and DutyPercent columns, so each invoice carries
    /// its rates next to the computed TaxAmount and DutyAmount.
    /// </summary>
    public decimal TaxPercent { get; set; }
    public decimal DutyPercent { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal DutyAmount { get; set; }
    public decimal DeliveryCharge { get; set; }
    public decimal Payable { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool IsVoided { get; set; }
    public DateTime? VoidedAt { get; set; }
    public decimal RefundedAmount { get; set; }
    public List<InvoicePaymentDto> Payments { get; set; } = new();
    public List<InvoiceItemResponseDto> Items { get; set; } = new();
    public List<SaleReturnResponseDto> Returns { get; set; } = new();
}

public class InvoiceItemResponseDto
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string? ProductName { get; set; }
    public int Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
    public decimal LineTotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal DutyAmount { get; set; }
    public int ReturnedQty { get; set; }
}

/// <summary>برگشت از فروش؛ بی روش بازپرداخت، روش پیش‌فرض سرویس به کار می‌رود.</summary>
public class SaleReturnRequestDto
{
    public string? Reason { get; set; }
    public int? RefundMethod { get; set; }
    public List<SaleReturnItemRequestDto>? Items { get; set; }
}

public class SaleReturnItemRequestDto
{
    /// <summary>
    /// SaleReturnItems stores this id under a foreign key to InvoiceItems, so it must name an
    /// existing sale line.
    /// </summary>
    public int InvoiceItemId { get; set; }
    public int Qty { get; set; }
}

/// <summary>ابطال کل فاکتور.</summary>
public class InvoiceVoidRequestDto
{
    public string? Reason { get; set; }
    public int? RefundMethod { get; set; }
}

public class SaleReturnResponseDto
{
    public int Id { get; set; }
    public string ReturnNo { get; set; } = "";
    /// <summary>
    /// The SaleReturns table has an IsVoid column, so a whole-invoice void and a partial return are
    /// stored in the same row shape.
    /// </summary>
    public bool IsVoid { get; set; }
    public string? Reason { get; set; }
    public decimal Amount { get; set; }
    public int RefundMethod { get; set; }
    public DateTime CreatedAt { get; set; }
    public List<SaleReturnItemResponseDto> Items { get; set; } = new();
}

public class SaleReturnItemResponseDto
{
    public int InvoiceItemId { get; set; }
    public int ProductId { get; set; }
    public string? ProductName { get; set; }
    public int Qty { get; set; }
    /// <summary>
    /// The SaleReturnItems table also keeps UnitPrice, UnitCost, Discount, TaxAmount and DutyAmount
    /// for each returned line; this response returns only the Amount.
    /// </summary>
    public decimal Amount { get; set; }
}
