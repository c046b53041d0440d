/*
 * Declares supplier maintenance and supplier account operations. Listing, creation, update and
 * deletion work with Supplier entities or list models, identified by integer id. Payments,
 * receipts and cheque methods also take a RequestScopeModel, and payments reuse the sales area's
 * CustomerTransactionCreateModel.
 */
using ElsaNix.Web.Domain.Entities.Purchasing;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Purchasing;
using ElsaNix.Web.Domain.Models.Sales;

namespace ElsaNix.Web.Domain.Services.Interfaces
{
    public interface ISupplierService
    {
        Task<List<SupplierListItemModel>> GetListAsync(CancellationToken ct = default);
        Task<int> CreateAsync(Supplier supplier, CancellationToken ct = default);
        /// <summary>
        /// Takes the target id separately from the Supplier that carries the new values.
        /// </summary>
        Task UpdateAsync(int id, Supplier values, CancellationToken ct = default);
        Task DeleteAsync(int id, CancellationToken ct = default);
        Task<SupplierAccountModel> GetAccountAsync(int supplierId, CancellationToken ct = default);
        /// <summary>
        /// Shares its input model with ReceiveAsync, so both directions of money movement are
        /// described the same way.
        /// </summary>
        Task<int> PayAsync(int supplierId, CustomerTransactionCreateModel model, RequestScopeModel scope, CancellationToken ct = default);
        Task<int> ReceiveAsync(int supplierId, CustomerTransactionCreateModel model, RequestScopeModel scope, CancellationToken ct = default);
        Task<List<ChequeModel>> GetPaidChequesAsync(ChequeStatus? status, RequestScopeModel scope, CancellationToken ct = default);
        /// <summary>
        /// Receives a ChequeSource alongside the id.
        /// </summary>
        Task SetChequeStatusAsync(ChequeSource source, int id, ChequeStatus status, RequestScopeModel scope, CancellationToken ct = default);
    }
}
