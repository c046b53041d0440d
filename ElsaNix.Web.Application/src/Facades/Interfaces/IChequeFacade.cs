/*
 * Declares listing cheques, filtered by optional status and direction codes, and setting a
 * cheque's status by hand.
 */
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>چک دریافتی/پرداختی — فهرست و تغییر دستی وضعیت.</summary>
public interface IChequeFacade
{
    Task<List<ChequeDto>> GetChequesAsync(int? status, int? direction, RequestScopeModel scope, CancellationToken ct = default);

    /// <summary>
    /// A cheque is picked by a source code as well as an id.
    /// </summary>
    Task SetChequeStatusAsync(int source, int id, ChequeStatusRequestDto dto, RequestScopeModel scope, CancellationToken ct = default);
}
