/*
 * Stores inventory transactions through the shared repository base, with a method for adding
 * several at once.
 */
using ElsaNix.Web.Domain.Entities.Inventory;
using ElsaNix.Web.Domain.Repositories.Inventory;
using ElsaNix.Web.Infrastructure.DbContexts;

namespace ElsaNix.Web.Infrastructure.Repositories.Inventory;

public class InventoryTransactionRepository(ApplicationDbContext ctx)
    : RepositoryBase<InventoryTransaction>(ctx), IInventoryTransactionRepository
{
    /// <summary>
    /// Only marks the transactions as added in the context; nothing reaches the database until
    /// SaveChanges is called on that context.
    /// </summary>
    public async Task AddRangeAsync(IEnumerable<InventoryTransaction> transactions, CancellationToken ct = default)
    {
        await DbContext.Set<InventoryTransaction>().AddRangeAsync(transactions, ct);
    }
}
