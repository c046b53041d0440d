using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ElsaNix.Web.Entities.AuditableEntity;

namespace ElsaNix.Web.Domain.Entities.Inventory;

/// <summary>
/// صف المخزون الفعلي لكل منتج في كل فرع.
/// </summary>
[Table("Stocks", Schema = "Inventory")]
public class Stock
{
    [Key]
    public int Id { get; set; }

    public int ProductId { get; set; }

    [ForeignKey(nameof(ProductId))]
    public Product Product { get; set; } = null!;

    public int BranchId { get; set; }

    [ForeignKey(nameof(BranchId))]
    public Org.Branch Branch { get; set; } = null!;

    public int Qty { get; set; }

    /// <summary>جزء من الكمية محجوز لطلبات موقع الويب المعلقة.</summary>
    public int ReservedOnlineQty { get; set; }

    /// <summary>
    /// [Timestamp] makes this a concurrency token: saving a row read before another update fails
    /// with DbUpdateConcurrencyException instead of overwriting it.
    /// </summary>
    [Timestamp]
    public byte[] RowVersion { get; set; } = null!;
}
