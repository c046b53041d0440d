/*
 * Customer ledger and cheque tracking. Balance and account reads take no request scope, while
 * money movements and cheque operations all take a RequestScopeModel.
 */
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Sales;

namespace ElsaNix.Web.Domain.Services.Interfaces;

/// <summary>عملیات حسابداری مشتری و چک</summary>
public interface ICustomerAccountService
{
    /// <summary>مشتریان دارای گردشی که بدهکاری دارند</summary>
    Task<List<CustomerBalanceModel>> GetBalancesAsync(CancellationToken ct = default);

    Task<CustomerAccountModel> GetAccountAsync(int customerId, CancellationToken ct = default);

    /// <summary>
    /// ReceiveAsync and PayAsync both take a CustomerTransactionCreateModel, so one input model
    /// serves money in both directions. Each returns an int.
    /// </summary>
    Task<int> ReceiveAsync(int customerId, CustomerTransactionCreateModel model, RequestScopeModel scope, CancellationToken ct = default);

    Task<int> PayAsync(int customerId, CustomerTransactionCreateModel model, RequestScopeModel scope, CancellationToken ct = default);

    Task<List<ChequeModel>> GetChequesAsync(ChequeStatus? status, RequestScopeModel scope, CancellationToken ct = default);
    /// <summary>
    /// A cheque is identified by its ChequeSource together with its id, so an id alone is not
    /// enough to address one.
    /// </summary>
    Task SetChequeStatusAsync(ChequeSource source, int id, ChequeStatus status, RequestScopeModel scope, CancellationToken ct = default);
}
