/*
 * Declares a balance list for all customers, an account view for one customer, and two money
 * movements: receive and pay.
 */
using ElsaNix.Web.Application.Dtos.Sales;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>
/// Customer account receivable (دریافت/پرداخت حساب مشتری).
/// </summary>
public interface ICustomerAccountFacade
{
    Task<List<CustomerBalanceDto>> GetBalancesAsync(CancellationToken ct = default);
    Task<CustomerAccountDto> GetAccountAsync(int customerId, CancellationToken ct = default);
    /// <summary>
    /// Receive and pay take the same request DTO and request scope, and both return an int; only
    /// the method called tells them apart.
    /// </summary>
    Task<int> ReceiveAsync(int customerId, CustomerTransactionRequestDto dto, RequestScopeModel scope, CancellationToken ct = default);
    Task<int> PayAsync(int customerId, CustomerTransactionRequestDto dto, RequestScopeModel scope, CancellationToken ct = default);
}
