using ElsaNix.Web.Application.Dtos.Reports;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>
/// خلاصهٔ فروش روزانه و ماهانه و کالاهای برتر.
/// </summary>
public interface ISaleReportFacade
{
    Task<SalesSummaryDto> GetDailyAsync(DateTime day, RequestScopeModel scope, CancellationToken ct = default);
    /// <summary>
    /// persian defaults to false and comes after ct, so callers set it by name.
    /// </summary>
    Task<SalesSummaryDto> GetMonthlyAsync(int year, int month, RequestScopeModel scope, CancellationToken ct = default, bool persian = false);
    /// <summary>
    /// take defaults to 10. GetProductProfitAsync instead needs take, and its sort may be null.
    /// </summary>
    Task<List<TopSaleProductDto>> GetTopProductsAsync(DateTime from, DateTime to, RequestScopeModel scope, int take = 10, CancellationToken ct = default);

    /// <summary>
    /// Daily breakdown of a month.
    /// </summary>
    Task<List<DailySalesRowDto>> GetDailyBreakdownAsync(int year, int month, RequestScopeModel scope, CancellationToken ct = default, bool persian = false);

    /// <summary>
    /// گزارش سود/زیان کالاها در بازهٔ زمانی.
    /// </summary>
    Task<ProductProfitReportDto> GetProductProfitAsync(DateTime from, DateTime to, string? sort, int take, RequestScopeModel scope, CancellationToken ct = default);
}
