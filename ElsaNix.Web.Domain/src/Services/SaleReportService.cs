/*
 * Serves sales reports by passing most requests straight to the report repository. The daily
 * breakdown first turns a year and month into a UTC range. The product profit report does more: it
 * validates the date range, normalises the sort key and row count, converts the range to UTC, then
 * sorts and trims the repository's rows in memory.
 */
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;
using ElsaNix.Web.Domain.Repositories.Reports;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Domain.Time;

namespace ElsaNix.Web.Domain.Services;

public class SaleReportService : ISaleReportService
{
    public const int MaxRangeDays = 366;
    public const int DefaultTake = 100;
    public const int MaxTake     = 1000;
    /// <summary>
    /// Accepted sort keys after trimming and lowercasing; any other value is rejected before the
    /// repository is called.
    /// </summary>
    public static readonly string[] ProfitSorts = { "profit", "sales", "qty", "margin", "loss" };
    private readonly ISaleReportRepository _repo;

    public SaleReportService(ISaleReportRepository repo)
    {
        _repo = repo;
    }

    public Task<SalesSummaryModel> GetDailyAsync(DateTime day, RequestScopeModel scope, CancellationToken ct = default)
        => _repo.GetDailySummaryAsync(day, scope, ct);

    public Task<SalesSummaryModel> GetMonthlyAsync(int year, int month, RequestScopeModel scope, CancellationToken ct = default, bool persian = false)
        => _repo.GetMonthlySummaryAsync(year, month, scope, ct, persian);

    public Task<List<TopSaleProductModel>> GetTopProductsAsync(DateTime from, DateTime to, int take, RequestScopeModel scope, CancellationToken ct = default)
        => _repo.GetTopProductsAsync(from, to, take, scope, ct);

    public Task<List<DailySalesRowModel>> GetDailyBreakdownAsync(int year, int month, RequestScopeModel scope, CancellationToken ct = default, bool persian = false)
    {
        // The repository takes UTC bounds, so the calendar month is converted first, with the
        // persian flag forwarded unchanged.
        var (fromUtc, toUtc) = BusinessClock.MonthRangeUtc(year, month, persian);
        return _repo.GetDailyBreakdownAsync(fromUtc, toUtc, scope, ct);
    }

    public async Task<ProductProfitReportModel> GetProductProfitAsync(DateTime from, DateTime to, string sort, int take, RequestScopeModel scope, CancellationToken ct = default)
    {
        if (to <= from)
            throw new DomainValidationException("تاریخ پایان باید بعد از تاریخ شروع باشد");
        // Uses fractional days: a span of exactly 366 days passes, while 366.5 days fails.
        if ((to - from).TotalDays > MaxRangeDays)
            throw new DomainValidationException($"بازه‌ی گزارش حداکثر {MaxRangeDays} روز است");

        // Blank or null input falls back to "profit", and " Sales " becomes "sales".
        sort = string.IsNullOrWhiteSpace(sort) ? "profit" : sort.Trim().ToLowerInvariant();
        if (!ProfitSorts.Contains(sort))
            throw new DomainValidationException("ترتیب نامعتبر است");
        // Zero or negative take becomes 100, and 5000 is capped at 1000.
        take = take <= 0 ? DefaultTake : Math.Min(take, MaxTake);

        var (fromUtc, toUtc) = BusinessClock.RangeUtc(from, to);
        var report = await _repo.GetProductProfitAsync(fromUtc, toUtc, scope, ct);

        IOrderedEnumerable<ProductProfitModel> ordered = sort switch
        {
            "sales"  => report.Items.OrderByDescending(x => x.Sales),
            "qty"    => report.Items.OrderByDescending(x => x.QtySold - x.QtyReturned),
            "margin" => report.Items.OrderByDescending(x => x.MarginPercent ?? -1), // no-revenue rows sink
            "loss"   => report.Items.OrderBy(x => x.Profit),                        // most negative first
            _        => report.Items.OrderByDescending(x => x.Profit)
        };

        // Ties on the chosen key are broken by product name, so the order is repeatable. Take runs
        // after sorting, so the cut keeps the top rows by that key, and the trimmed list replaces
        // report.Items.
        report.Items = ordered.ThenBy(x => x.ProductName).Take(take).ToList();
        return report;
    }
}
