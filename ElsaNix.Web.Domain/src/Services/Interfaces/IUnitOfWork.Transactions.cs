/*
 * Adds transaction control and change saving to the partial IUnitOfWork interface, all
 * asynchronous and cancellable.
 */
namespace ElsaNix.Web.Domain.Services.Interfaces
{
    public partial interface IUnitOfWork
    {
        Task BeginTransactionAsync(CancellationToken ct = default);
        Task CommitAsync(CancellationToken ct = default);
        Task RollbackAsync(CancellationToken ct = default);
        Task SaveChangesAsync(CancellationToken ct = default);
    }
}
