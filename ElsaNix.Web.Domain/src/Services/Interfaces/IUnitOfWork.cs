/*
 * A single entry point to all repositories, plus one save method and access to the current
 * transaction. Repositories such as IAlertSeenRepository and IUserEmailRepository expose a
 * synchronous Add with no save of their own. SaveChangeAsync is the only save member declared
 * here.
 */
using ElsaNix.Web.Domain.Repositories.Inventory;
using ElsaNix.Web.Domain.Repositories.Purchasing;
using ElsaNix.Web.Domain.Repositories.Sales;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Domain.Repositories.Audit;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public partial interface IUnitOfWork : IDisposable
{
    IProductRepository ProductRepository { get; }
    IUserRepository UserRepository { get; }
    IUserEmailRepository UserEmailRepository { get; }
    IAlertSeenRepository AlertSeenRepository { get; }
    IRoleRepository RoleRepository { get; }
    IUserRoleRepository UserRoleRepository { get; }
    IRefreshTokenRepository RefreshTokenRepository { get; }
    IBranchRepository BranchRepository { get; }
    IStockRepository StockRepository { get; }
    ISellerRepository SellerRepository { get; }
    ICategoryRepository CategoryRepository { get; }
    IBarcodeRepository BarcodeRepository { get; }
    ICatalogImageRepository CatalogImageRepository { get; }
    ICustomerRepository CustomerRepository { get; }
    IInvoiceRepository InvoiceRepository { get; }
    IReturnRepository ReturnRepository { get; }
    IPurchaseRepository PurchaseRepository { get; }
    ISupplierRepository SupplierRepository { get; }
    ICounterRepository CounterRepository { get; }
    IInvoiceChangeRepository InvoiceChangeRepository { get; }
    IAuditLogRepository AuditLogRepository { get; }

    Task SaveChangeAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the ADO.NET base type DbTransaction, so code can use the active transaction without
    /// depending on a provider-specific type.
    /// </summary>
    System.Data.Common.DbTransaction GetCurrentTransaction();
}
