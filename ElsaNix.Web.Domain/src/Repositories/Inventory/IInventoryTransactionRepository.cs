/*
 * Inventory transaction repository. It has the base repository operations plus adding many
 * transactions in one call.
 */
using ElsaNix.Web.Domain.Entities.Inventory;

namespace ElsaNix.Web.Domain.Repositories.Inventory;

public interface IInventoryTransactionRepository :
    IRepositoryBase<InventoryTransaction>
{
    Task AddRangeAsync(IEnumerable<InventoryTransaction> transactions,
                       CancellationToken ct = default);
}
