/*
 * Sellable item mapped to Inventory.Products. It holds a sale price, purchase price data, a tax
 * exemption flag, an optional low-stock threshold, an optional category, soft-delete fields and
 * the product's per-branch Stock rows.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ElsaNix.Web.Entities.AuditableEntity;

namespace ElsaNix.Web.Domain.Entities.Inventory;

[Table("Products", Schema = "Inventory")]
public class Product : IAuditableEntity, ISoftDeletable
{
    [Key]
    public int Id { get; set; }

    [Required]
    [MaxLength(150)]
    public string Name { get; set; } = null!;

    /// <summary>
    /// Barcode is optional and capped at 50 characters; this class declares no uniqueness for it.
    /// </summary>
    [MaxLength(50)]
    public string? Barcode { get; set; }

    [Required]
    public decimal Price { get; set; }   //سعر البيع الاصلي

    public decimal PurchasePrice { get; set; }  

    /// <summary>
    /// Unlike PurchasePrice, this value is nullable, so a product can carry a purchase price with
    /// no average stored.
    /// </summary>
    public decimal? PurchasePriceAvg { get; set; }  

    [MaxLength(500)]
    public string? Description { get; set; }

    public bool TaxExempt { get; set; }

    /// <summary>حد التنبيه: عند انخفاض اجمالي الكمية المتاحة الى هنا او اقل.</summary>
    public int? MinStock { get; set; }

    /// <summary>
    /// The image bytes are not on this row; only the time of the last image change is kept here.
    /// </summary>
    public DateTime? ImageUpdatedAtUtc { get; set; }

    public bool IsActive { get; set; } = true;

    public bool IsDeleted { get; set; }

    public DateTime? DeletedAtUtc { get; set; }

    public int? CategoryId { get; set; }

    [ForeignKey(nameof(CategoryId))]
    public Category? Category { get; set; }

    public ICollection<Stock> Stocks { get; set; } = new List<Stock>();
}
