using ElsaNix.Web.Domain.Services.Interfaces;
using ElsaNix.Web.Infrastructure.DbContexts;
using Microsoft.EntityFrameworkCore.Storage;

namespace ElsaNix.Web.Infrastructure.Persistence;

public class AppUnitOfWork : IUnitOfWork
{
    private readonly ApplicationDbContext _db;
    private IDbContextTransaction? _tx;

    public AppUnitOfWork(ApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// If a transaction is already open on the context, none is started and _tx stays null. Commit
    /// and Rollback here then do nothing and the opener ends it.
    /// </summary>
    public async Task BeginTransactionAsync(CancellationToken ct = default)
    {
        if (_db.Database.CurrentTransaction is not null)
            return;
        _tx ??= await _db.Database.BeginTransactionAsync(ct);
    }

    /// <summary>
    /// Disposing and clearing _tx lets a later Begin start a fresh transaction.
    /// </summary>
    public async Task CommitAsync(CancellationToken ct = default)
    {
        if (_tx is not null)
        {
            await _tx.CommitAsync(ct);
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
}
