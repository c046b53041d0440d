/*
 * Wraps one ApplicationDbContext so that every repository, every save and an optional transaction
 * share it. Callers take repositories from the properties, stage changes, then call
 * SaveChangeAsync. When several saves must succeed or fail together, they call
 * BeginTransactionAsync first and CommitAsync or RollbackAsync afterwards. The unit owns the
 * context, so disposing the unit disposes the context and any transaction the unit began.
 */
using System.Data.Common;
using ElsaNix.Web.Domain.Repositories.Audit;
using ElsaNix.Web.Domain.Repositories.Inventory;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Domain.Repositories.Purchasing;
using ElsaNix.Web.Domain.Repositories.Sales;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Infrastructure.DbContexts;
using ElsaNix.Web.Infrastructure.Repositories.Audit;
using ElsaNix.Web.Infrastructure.Repositories.Inventory;
using ElsaNix.Web.Infrastructure.Repositories.Org;
using ElsaNix.Web.Infrastructure.Repositories.Purchasing;
using ElsaNix.Web.Infrastructure.Repositories.Sales;
using ElsaNix.Web.Infrastructure.Repositories.Security;
using Microsoft.EntityFrameworkCore.Storage;

namespace ElsaNix.Web.Infrastructure.Persistence;

public class AppUnitOfWork : IUnitOfWork
{
    private readonly ApplicationDbContext _db;
    /// <summary>
    /// Set only when this unit began the transaction itself. If other code opened the transaction
    /// on the context, _tx stays null, so CommitAsync and RollbackAsync do nothing and that code
    /// decides the outcome.
    /// </summary>
    private IDbContextTransaction? _tx;

    public AppUnitOfWork(ApplicationDbContext db)
    {
        _db = db;
    }

    public async Task BeginTransactionAsync(CancellationToken ct = default)
    {
        // A second BeginTransactionAsync, or one called inside a transaction begun elsewhere,
        // joins the open transaction rather than starting another on the same context.
        if (_db.Database.CurrentTransaction is not null)
            return;
        _tx ??= await _db.Database.BeginTransactionAsync(ct);
    }

    public async Task CommitAsync(CancellationToken ct = default)
    {
        if (_tx is not null)
        {
            await _tx.CommitAsync(ct);
            // Disposing and clearing _tx after commit lets the same unit begin a fresh transaction
            // later, because BeginTransactionAsync only assigns when _tx is null.
            await _tx.DisposeAsync();
            _tx = null;
        }
    }

    public async Task RollbackAsync(CancellationToken ct = default)
    {
        if (_tx is not null)
        {
            await _tx.RollbackAsync(ct);
            await _tx.DisposeAsync();
            _tx = null;
        }
    }

    public Task SaveChangesAsync(CancellationToken ct = default) => _db.SaveChangesAsync(ct);

    /// <summary>
    /// Same call as SaveChangesAsync. Both write everything staged on the context, inside the open
    /// transaction if there is one.
    /// </summary>
    public Task SaveChangeAsync(CancellationToken ct = default) => _db.SaveChangesAsync(ct);

    /// <summary>
    /// The context's open transaction, whoever began it; null when none is open.
    /// </summary>
    public DbTransaction GetCurrentTransaction() => _db.Database.CurrentTransaction?.GetDbTransaction();

    public void Dispose()
    {
        _tx?.Dispose();
        _tx = null;
        // The context is disposed here too, so nothing may use the unit or any repository taken
        // from it afterwards.
        _db.Dispose();
    }

    // Every repository works on this unit's context, so one SaveChangeAsync writes what any of
    // them staged. They hold no state of their own, so each read makes a new one.
    public IProductRepository ProductRepository => new ProductRepository(_db);
    /// <summary>
    /// ProductRepository also implements the stock and barcode interfaces, so these three
    /// properties hand out the same class. InvoiceRepository likewise serves the return, counter
    /// and invoice-change interfaces below.
    /// </summary>
    public IStockRepository StockRepository => new ProductRepository(_db);
    public IBarcodeRepository BarcodeRepository => new ProductRepository(_db);
    public IUserRepository UserRepository => new UserRepository(_db);
    public IUserEmailRepository UserEmailRepository => new UserEmailRepository(_db);
    public IAlertSeenRepository AlertSeenRepository => new AlertSeenRepository(_db);
    public IRoleRepository RoleRepository => new RoleRepository(_db);
    public IUserRoleRepository UserRoleRepository => new UserRoleRepository(_db);
    public IRefreshTokenRepository RefreshTokenRepository => new RefreshTokenRepository(_db);
    public IBranchRepository BranchRepository => new BranchRepository(_db);
    public ISellerRepository SellerRepository => new SellerRepository(_db);
    public ICategoryRepository CategoryRepository => new CategoryRepository(_db);
    public ICatalogImageRepository CatalogImageRepository => new CatalogImageRepository(_db);
    public ICustomerRepository CustomerRepository => new CustomerRepository(_db);
    public IInvoiceRepository InvoiceRepository => new InvoiceRepository(_db);
    public IReturnRepository ReturnRepository => new InvoiceRepository(_db);
    public ICounterRepository CounterRepository => new InvoiceRepository(_db);
    public IInvoiceChangeRepository InvoiceChangeRepository => new InvoiceRepository(_db);
    public IPurchaseRepository PurchaseRepository => new PurchaseRepository(_db);
    public ISupplierRepository SupplierRepository => new SupplierRepository(_db);
    public IAuditLogRepository AuditLogRepository => new AuditLogRepository(_db);
}
