/*
 * Product category entity mapped to Inventory.Categories. Categories form a tree through a
 * self-referencing parent key, and each one lists the products filed under it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ElsaNix.Web.Entities.AuditableEntity;

namespace ElsaNix.Web.Domain.Entities.Inventory;

[Table("Categories", Schema = "Inventory")]
public class Category : IAuditableEntity, ISoftDeletable
{
    [Key]
    public int Id { get; set; }

    [Required]
    [MaxLength(150)]
    public string Title { get; set; } = null!;

    [MaxLength(500)]
    public string?  Description { get; set; }

    public DateTime? ImageUpdatedAtUtc { get; set; }

    // الزمرة الاب
    public int? ParentId { get; set; }

    /// <summary>
    /// A null ParentId makes this a root category. Children is the inverse side of this same key,
    /// so a parent's Children holds every category whose ParentId equals its Id.
    /// </summary>
    [ForeignKey(nameof(ParentId))]
    public Category? Parent { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Soft delete: the row stays in the table, flagged here, and DeletedAtUtc records when.
    /// </summary>
    public bool IsDeleted { get; set; }

    public DateTime? DeletedAtUtc { get; set; }

    // العلاقات (Navigation Properties)
    public ICollection<Category> Children { get; set; } = new List<Category>();

    // المنتجات التابعة لهذه التصنيف
    public ICollection<Product> Products { get; set; } = new List<Product>();
}
