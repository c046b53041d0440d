/*
 * Report shapes for sales over a date range: a summary with totals per payment method and per
 * account method, a top-products list, daily rows for one month and a per-product profit report.
 * Each shape carries gross, return and net figures side by side, so a client can show all of them
 * without recomputing anything.
 */
namespace ElsaNix.Web.Application.Dtos.Reports;

/// <summary>خلاصهٔ فروش یک بازه با جمع هر روش پرداخت.</summary>
public class SalesSummaryDto
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public int TotalInvoices { get; set; }
    public int TotalItemsQty { get; set; }
    public decimal TotalGross { get; set; }
    public decimal TotalReturns { get; set; }
    public int TotalReturnedQty { get; set; }
    public decimal TotalDiscount { get; set; }
    public decimal TotalTax { get; set; }
    public decimal TotalDuty { get; set; }
    public decimal TotalNet { get; set; }
    public List<PaymentMethodTotalDto> PaymentTotals { get; set; } = new();
    /// <summary>
    /// Both lists start empty, so a range with no activity serialises them as empty arrays rather
    /// than null.
    /// </summary>
    public List<AccountMethodTotalDto> AccountTotals { get; set; } = new();
}

/// <summary>Method عدد PaymentMethod است.</summary>
public class PaymentMethodTotalDto
{
    public int Method { get; set; }
    public decimal Received { get; set; }
    public decimal Refunded { get; set; }
    /// <summary>
    /// Net is a stored field, not computed from Received and Refunded here, so whatever fills this
    /// DTO must keep the three values consistent.
    /// </summary>
    public decimal Net { get; set; }
}

/// <summary>دریافت و پرداخت حساب اشخاص به تفکیک روش.</summary>
public class AccountMethodTotalDto
{
    public int Method { get; set; }
    public decimal Received { get; set; }
    public decimal Paid { get; set; }
    public decimal Net { get; set; }
}

public class TopSaleProductDto
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public int QtySold { get; set; }
    public decimal GrossSales { get; set; }
    public decimal NetSales { get; set; }
    public int QtyReturned { get; set; }
    /// <summary>
    /// NetQty is stored next to QtySold and QtyReturned rather than derived in the DTO.
    /// </summary>
    public int NetQty { get; set; }
}

/// <summary>یک روز از گزارش روزانهٔ ماه.</summary>
public class DailySalesRowDto
{
    public DateTime Day { get; set; }
    public int Invoices { get; set; }
    public int ItemsQty { get; set; }
    public decimal Gross { get; set; }
    public decimal Discount { get; set; }
    public decimal Returns { get; set; }
    public decimal Net { get; set; }
    public decimal Cost { get; set; }
    public decimal Profit { get; set; }
}

/// <summary>سود و زیان کالاها؛ InvoiceDiscount جدا از ردیف کالاهاست.</summary>
public class ProductProfitReportDto
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public int TotalProducts { get; set; }
    public List<ProductProfitDto> Items { get; set; } = new();
    public decimal TotalSales { get; set; }
    public decimal TotalCost { get; set; }
    public decimal TotalProfit { get; set; }
    public decimal InvoiceDiscount { get; set; }
    public decimal ProfitAfterInvoiceDiscount { get; set; }
}

public class ProductProfitDto
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string? Barcode { get; set; }
    public int QtySold { get; set; }
    public int QtyReturned { get; set; }
    public decimal Sales { get; set; }
    public decimal Cost { get; set; }
    public decimal Profit { get; set; }
    /// <summary>
    /// Nullable, so a product row may carry no margin; a client should not read a missing value as
    /// zero.
    /// </summary>
    public decimal? MarginPercent { get; set; }
}
