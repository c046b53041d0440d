/*
 * Export and import of products, customers and suppliers. Exports return entities, and customers
 * and suppliers come paired with a decimal balance. LogExportAsync records an export by entity
 * type name and row count. Every import takes a typed list of rows plus a commit flag, and all
 * imports share the ImportResultModel result.
 */
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Entities.Purchasing;
using ElsaNix.Web.Domain.Entities.Sales;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Import;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IDataTransferService
{
    /// <summary>همهٔ کالاها با موجودی فعلی</summary>
    Task<List<Product>> GetProductsForExportAsync(CancellationToken ct = default);
    /// <summary>
    /// Each customer is returned in a tuple with a decimal balance instead of being a bare entity;
    /// the supplier export below follows the same shape.
    /// </summary>
    Task<List<(Customer Customer, decimal Balance)>> GetCustomersForExportAsync(CancellationToken ct = default);
    Task<List<(Supplier Supplier, decimal Balance)>> GetSuppliersForExportAsync(CancellationToken ct = default);

    Task LogExportAsync(string entityType, int rows, CancellationToken ct = default);

    /// <summary>اعتبارسنجی و (در حالت commit) ثبت</summary>
    Task<ImportResultModel> ImportProductsAsync(IReadOnlyList<ProductImportRow> rows, bool commit, RequestScopeModel scope, CancellationToken ct = default);
    /// <summary>
    /// Unlike the product import, the customer and supplier imports take no RequestScopeModel.
    /// </summary>
    Task<ImportResultModel> ImportCustomersAsync(IReadOnlyList<CustomerImportRow> rows, bool commit, CancellationToken ct = default);
    Task<ImportResultModel> ImportSuppliersAsync(IReadOnlyList<SupplierImportRow> rows, bool commit, CancellationToken ct = default);
}
