namespace ElsaNix.Web.Domain.Models.Report;

/// <summary>
/// Profit for a day or month; CurrentStockValue is always the value of today's stock.
/// </summary>
public class FinanceReportModel
{
    public decimal GrossProfit { get; set; }
    public decimal NetProfit { get; set; }
    public decimal CurrentStockValue { get; set; }
}
