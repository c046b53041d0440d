using System.Text.Json;

namespace ElsaNix.Web.Application.Dtos.Reports;

public class PurchaseSummaryDto
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public int TotalReceipts { get; set; }
    public int TotalItemsQty { get; set; }
    public decimal TotalGross { get; set; }
}

public class TopPurchasedProductDto
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public int QtyPurchased { get; set; }
}

public class FinanceReportResponseDto
{
    public decimal GrossProfit { get; set; }
    public decimal NetProfit { get; set; }
    public decimal CurrentStockValue { get; set; }
}

/// <summary>کالاهای زیر حداقل موجودی یک شعبه.</summary>
public class LowStockReportDto
{
    public int BranchId { get; set; }
    public string? BranchName { get; set; }
    public int Threshold { get; set; }
    public List<LowStockItemDto> Items { get; set; } = new();
}

/// <summary>OwnMinStock یعنی حداقل از خود کالاست، نه آستانهٔ گزارش.</summary>
public class LowStockItemDto
{
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string? Barcode { get; set; }
    public string? CategoryTitle { get; set; }
    public int Qty { get; set; }
    public int MinStock { get; set; }
    public bool OwnMinStock { get; set; }
    public int Shortage { get; set; }
    public decimal PurchasePrice { get; set; }
}

/// <summary>
/// جدولی که کلاینت نشان می‌دهد و به اکسل می‌خواهد؛ هر خانهٔ ردیف متن، عدد یا null است.
/// </summary>
public class ReportExportRequestDto
{
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public List<ReportSummaryItemDto> Summary { get; set; } = new();
    public List<ReportColumnDto> Columns { get; set; } = new();
    public List<List<JsonElement>> Rows { get; set; } = new();
}

public class ReportSummaryItemDto
{
    public string? Label { get; set; }
    public string? Value { get; set; }
}

/// <summary>Kind یکی از text، money، int یا number است.</summary>
public class ReportColumnDto
{
    public string? Header { get; set; }
    public string? Kind { get; set; }
}
