/*
 * Reasons an inventory transaction is recorded, numbered 1 to 7. Transfers out and in, and sale
 * and purchase returns, are separate kinds.
 */
namespace ElsaNix.Web.Domain.Entities.Inventory;

public enum InventoryTransactionReason
{
    Purchase = 1,
    Sale = 2,
    ManualAdjust = 3,
    TransferOut = 4,
    TransferIn = 5,
    SaleReturn = 6,
    PurchaseReturn = 7
}
