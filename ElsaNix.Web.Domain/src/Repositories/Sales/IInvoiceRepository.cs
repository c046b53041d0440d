using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Domain.Repositories.Sales;

/// <summary>
/// Invoice lookups; most methods take a RequestScopeModel, so their results follow the caller's
/// request scope.
/// </summary>
public interface IInvoiceRepository : IRepositoryBase<Invoice>, IDisposable
{
    Task<Invoice> GetByIdWithItemsAsync(int id, RequestScopeModel scope, CancellationToken ct = default);
    /// <summary>فاکتور با اقلام و دریافت‌ها و سابقهٔ مرجوعی — مسیر ثبت یک مرجوعی جزئی</summary>
    Task<Invoice> GetForReturnAsync(int id, RequestScopeModel scope, CancellationToken ct = default);
    Task<Invoice> FindByNoAsync(string invoiceNo, RequestScopeModel scope, CancellationToken ct = default);
    /// <summary>
    /// Next invoice number within the request scope; the overload below takes seller and branch
    /// explicitly.
    /// </summary>
    Task<string> GetNextInvoiceNoAsync(RequestScopeModel scope, CancellationToken ct = default);
    /// <summary>شماره بعدی فاکتور برای فروشگاه/شعبه مشخص (خارج از دامنهٔ درخواست) — مسیر سینک/ثبت‌های پس‌زمینه</summary>
    Task<string> GetNextInvoiceNoAsync(int sellerId, int branchId, CancellationToken ct = default);
    Task<List<Invoice>> GetDailyAsync(DateTime day, RequestScopeModel scope, CancellationToken ct = default);
    /// <summary>آخرین روز شمسی که در آن فاکتوری ثبت شده و پیش از روز جاری است (برای هشدار شکاف گزارش پایانی روز)</summary>
    Task<DateTime?> GetLastSaleDayAsync(DateTime beforeDay, RequestScopeModel scope, CancellationToken ct = default);
    /// <summary>
    /// Takes no scope, so this lookup is not limited to the caller's request scope.
    /// </summary>
    Task<Invoice> FindByClientInvoiceIdAsync(Guid clientInvoiceId, CancellationToken ct = default);
}
