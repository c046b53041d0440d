/*
 * Branch entity in Org.Branches. Each branch belongs to exactly one seller and has a name, an
 * optional address, an active flag and soft-delete fields.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ElsaNix.Web.Entities.AuditableEntity;

namespace ElsaNix.Web.Domain.Entities.Org;

[Table("Branches", Schema = "Org")]
public class Branch : IAuditableEntity, ISoftDeletable
{
    public const int NameMaxLength = 150;
    public const int AddressMaxLength = 500;

    [Key]
    public int Id { get; set; }

    /// <summary>
    /// By naming convention this is the foreign key for Seller below; no attribute declares it.
    /// </summary>
    public int SellerId { get; set; }
    public Seller Seller { get; set; } = null!;

    [Required, MaxLength(NameMaxLength)]
    public string Name { get; set; } = null!;

    [MaxLength(AddressMaxLength)]
    public string? Address { get; set; }

    public bool IsActive { get; set; } = true;

    /// <summary>
    /// IsActive and IsDeleted are separate flags, so a branch can be inactive without being
    /// deleted.
    /// </summary>
    public bool IsDeleted { get; set; }

    public DateTime? DeletedAtUtc { get; set; }
}
