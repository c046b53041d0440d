using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

public interface IInvoiceFacade
{
    /// <summary>
    /// Creation, ReturnAsync and VoidAsync all return an int, and every invoice call requires a
    /// request scope.
    /// </summary>
    Task<int> CreateAsync(InvoiceCreateRequestDto dto, RequestScopeModel scope, CancellationToken ct = default);
    /// <summary>
    /// The result is nullable, as with FindByNoAsync, so callers must check for null before use.
    /// </summary>
    Task<InvoiceResponseDto?> GetAsync(int id, RequestScopeModel scope, CancellationToken ct = default);
    /// <summary>Find a single sale invoice by its number.</summary>
    Task<InvoiceResponseDto?> FindByNoAsync(string invoiceNo, RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>
    /// Create a return that reverses an existing sale.
    /// </summary>
    Task<int> ReturnAsync(int id, SaleReturnRequestDto dto, RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>
    /// Void an invoice.
    /// </summary>
    Task<int> VoidAsync(int id, InvoiceVoidRequestDto dto, RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>
    /// Sales invoices of a day.
    /// </summary>
    Task<List<InvoiceResponseDto>> GetDailyAsync(DateTime day, RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>
    /// Most recent day with a sale before beforeDay.
    /// </summary>
    Task<string?> GetLastSaleDayAsync(DateTime beforeDay, RequestScopeModel scope, CancellationToken ct = default);
}
