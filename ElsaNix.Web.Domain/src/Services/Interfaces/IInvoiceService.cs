/*
 * Sales invoice creation and lookup under a request scope. The read methods have the same names
 * and parameters as their IInvoiceRepository counterparts.
 */
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Sales;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IInvoiceService
{
    Task<int> CreateAsync(InvoiceCreateModel model, RequestScopeModel scope, CancellationToken ct = default);
    Task<Invoice> GetAsync(int id, RequestScopeModel scope, CancellationToken ct = default);
    Task<Invoice> FindByNoAsync(string invoiceNo, RequestScopeModel scope, CancellationToken ct = default);
    Task<List<Invoice>> GetDailyAsync(DateTime day, RequestScopeModel scope, CancellationToken ct = default);
    /// <summary>
    /// The return type is DateTime?, so callers must handle the case where there is no earlier sale
    /// day.
    /// </summary>
    Task<DateTime?> GetLastSaleDayAsync(DateTime beforeDay, RequestScopeModel scope, CancellationToken ct = default);
}
