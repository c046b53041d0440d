/*
 * Builds finance report models by asking the repository for gross profit, net profit and current
 * stock value, awaiting one call after another, and combining the three results; the stock-value
 * method only forwards to the repository.
 */
using System;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Domain.Repositories.Reports;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Domain.Models.Report;
using System.Threading.Tasks;
using ElsaNix.Web.Domain.Models.Common;
using System.Threading;

namespace ElsaNix.Web.Domain.Services
{
    public class FinanceReportService(IFinanceReportRepository repo) : IFinanceReportService
    {
        private readonly IFinanceReportRepository _repo=repo;

        public async Task<FinanceReportModel> GetDailyReportAsync(DateTime day, RequestScopeModel scope, CancellationToken ct)
        {
            var gross = await _repo.GetDailyGrossProfitAsync(day, scope, ct);
            var net = await _repo.GetDailyNetProfitAsync(day, scope, ct);
            // Stock value takes no date, so the daily report pairs the given day's profits with
            // the stock value as the repository reports it now.
            var stock = await _repo.GetCurrentStockValueAsync(scope, ct);

            return new FinanceReportModel
            {
                GrossProfit = gross,
                NetProfit = net,
                CurrentStockValue = stock
            };
        }

        public async Task<FinanceReportModel> GetMonthlyReportAsync(DateTime month, RequestScopeModel scope, CancellationToken ct, bool persian = false)
        {
            // The persian flag is passed unchanged to both monthly profit queries; the stock-value
            // call does not receive it.
            var gross = await _repo.GetMonthlyGrossProfitAsync(month, scope, ct, persian);
            var net = await _repo.GetMonthlyNetProfitAsync(month, scope, ct, persian);
            var stock = await _repo.GetCurrentStockValueAsync(scope, ct);

            return new FinanceReportModel
            {
                GrossProfit = gross,
                NetProfit = net,
                CurrentStockValue = stock
            };
        }

        public async Task<decimal> GetCurrentStockValueAsync(RequestScopeModel scope, CancellationToken ct)
        {
            return await _repo.GetCurrentStockValueAsync(scope, ct);
        }
    }
}
