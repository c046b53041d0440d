/*
 * Forwards daily and monthly finance report requests to the report service within the caller's
 * scope and maps each result to a response DTO through the shared mapping extension; the current
 * stock value is returned as the raw decimal.
 */
using ElsaNix.Web.Application.Dtos.Reports;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Application.Mappings;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades;

/// <summary>پل ورودی/خروجی گزارش مالی روزانه و ماهانه.</summary>
public class FinanceReportFacade : IFinanceReportFacade {
    private readonly IFinanceReportService _service;

    public FinanceReportFacade(IFinanceReportService service) => _service = service;

    public async Task<FinanceReportResponseDto> GetDailyReportAsync(DateTime day, RequestScopeModel scope,
        CancellationToken ct) => (await _service.GetDailyReportAsync(day, scope, ct)).ToDto();

    /// <summary>
    /// The persian flag is only forwarded; how it affects the month is decided by the service.
    /// </summary>
    public async Task<FinanceReportResponseDto> GetMonthlyReportAsync(DateTime month, RequestScopeModel scope,
        CancellationToken ct, bool persian = false) =>
        (await _service.GetMonthlyReportAsync(month, scope, ct, persian)).ToDto();

    public async Task<decimal> GetCurrentStockValueAsync(RequestScopeModel scope, CancellationToken ct) =>
        await _service.GetCurrentStockValueAsync(scope, ct);
}
