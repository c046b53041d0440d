/*
 * Builds a low-stock report for a single branch. It validates the threshold and picks the branch
 * from the request scope or the caller's argument. It then checks that the branch exists before
 * fetching that branch's items for the chosen level.
 */
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Report;
using ElsaNix.Web.Domain.Repositories.Reports;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Domain.Services;

public class StockReportService : IStockReportService
{
    public const int DefaultThreshold = 5;
    private readonly IStockReportRepository _repo;

    public StockReportService(IStockReportRepository repo)
    {
        _repo = repo;
    }

    public async Task<LowStockReportModel> GetLowStockAsync(int? threshold, int? branchId, RequestScopeModel scope, CancellationToken ct = default)
    {
        var level = threshold ?? DefaultThreshold;
        // A null threshold becomes 5, and the range 0 to 1,000,000 is inclusive.
        if (level < 0 || level > 1_000_000)
            throw new DomainValidationException($"حد کم‌موجودی باید بین ۰ و {1_000_000:N0} باشد");

        int? effBranch;
        // A scope with a seller or branch set forces the scope's branch and ignores the branchId
        // argument. Otherwise the argument is used, falling back to the home branch.
        if (scope.SellerId != 0 || scope.BranchId != 0)
            effBranch = scope.BranchId;
        else
            effBranch = branchId ?? scope.HomeBranchId;

        // Catches a scoped request whose BranchId is 0, and an unscoped one with no branch at all.
        if (effBranch is null or <= 0)
            throw new DomainValidationException("شعبه را انتخاب کنید");

        // The name lookup comes first, so an unknown branch raises not-found instead of returning
        // an empty item list.
        var name = await _repo.GetBranchNameAsync(effBranch.Value, ct)
                   ?? throw new EntityNotFoundException("شعبه یافت نشد");

        var items = await _repo.GetLowStockAsync(effBranch.Value, level, ct);
        return new LowStockReportModel
        {
            BranchId   = effBranch.Value,
            BranchName = name,
            Threshold  = level,
            Items      = items
        };
    }
}
