/*
 * Ledger row for one stock movement of a product in a branch. Each row is tagged with a reason and
 * an optional reference id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ElsaNix.Web.Entities.AuditableEntity;

namespace ElsaNix.Web.Domain.Entities.Inventory;

[Table("InventoryTransactions", Schema = "Inventory")]
public class InventoryTransaction : IAuditableEntity
{
    [Key]
    public int Id { get; set; }

    [Required]
    public int ProductId { get; set; }

    [ForeignKey(nameof(ProductId))]
    public Product Product { get; set; } = null!;

    [Required]
    public int Qty { get; set; }

    public int SellerId { get; set; }

    public int BranchId { get; set; }

    [Required]
    public InventoryTransactionReason Reason { get; set; }

    /// <summary>
    /// RefId has no foreign key or navigation, so it is not tied to any one table.
    /// </summary>
    public int? RefId { get; set; }

    /// <summary>
    /// The initializer runs at construction, so the default is the creation time in UTC, not the
    /// save time.
    /// </summary>
    [Required]
    public DateTime OccurredAt { get; set; } = DateTime.UtcNow;
}
