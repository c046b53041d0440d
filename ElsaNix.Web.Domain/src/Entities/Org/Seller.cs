/*
 * Seller entity in Org.Sellers. It holds tax and duty rates, a logo, a cap on cashier discounts,
 * alert switches, and SMTP settings that parallel the EmailSettings shape, along with the seller's
 * branches. It also carries soft-delete fields.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ElsaNix.Web.Entities.AuditableEntity;

namespace ElsaNix.Web.Domain.Entities.Org;

[Table("Sellers", Schema = "Org")]
public class Seller : IAuditableEntity, ISoftDeletable
{
    /// <summary>
    /// 300 * 1024 = 307,200. For the byte-array Logo this MaxLength limits its length in bytes.
    /// </summary>
    public const int MaxLogoBytes = 300 * 1024;
    /// <summary>
    /// This limit of 400 characters is applied to EmailLastError.
    /// </summary>
    public const int EmailErrorMaxLength = 400;

    [Key]
    public int Id { get; set; }

    [Required, MaxLength(150)]
    public string Name { get; set; } = null!;

    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Both percentages are plain decimals with no range attribute.
    /// </summary>
    public decimal TaxPercent { get; set; }
    public decimal DutyPercent { get; set; }

    /// <summary>شعار البائع.</summary>
    [MaxLength(MaxLogoBytes)]
    public byte[]? Logo { get; set; }

    [MaxLength(30)]
    public string? LogoContentType { get; set; }

    public DateTime? LogoUpdatedAtUtc { get; set; }

    /// <summary>سقف ما يملكه الكاشير من اضافة خصم يدوي كقيمة مئوية من الاجمالي.</summary>
    public decimal CashierMaxDiscountPercent { get; set; } = 100m;

    /// <summary>هل يرسل النظام تذكيرا بالشيكات القادمة.</summary>
    public bool AlertChequesEnabled { get; set; } = true;

    /// <summary>كم يوما قبل تاريخ الاستحقاق يرسل النظام رسائل الشيكات.</summary>
    public int AlertChequeDays { get; set; } = 3;

    public bool AlertLowStockEnabled { get; set; } = true;

    /// <summary>هل يرسل النظام تنبيهات النسخ الاحتياطية.</summary>
    public bool AlertBackupEnabled { get; set; } = true;

    /// <summary>
    /// EmailEnabled defaults to false, while the alert switches above all default to true.
    /// </summary>
    public bool EmailEnabled { get; set; }
    [MaxLength(200)]
    public string? SmtpHost { get; set; }
    public int SmtpPort { get; set; } = 587;
    public bool SmtpSsl { get; set; } = true;
    [MaxLength(200)]
    public string? SmtpUserName { get; set; }

    /// <summary>
    /// 254 characters is the common maximum length of an email address.
    /// </summary>
    [MaxLength(254)]
    public string? EmailFrom { get; set; }
    [MaxLength(300)]
    public string? EmailPublicUrl { get; set; }
    [MaxLength(120)]
    public string? EmailBackupKey { get; set; }
    /// <summary>
    /// The default of 8 matches the EmailSettings.DigestHour default.
    /// </summary>
    public int EmailDigestHour { get; set; } = 8;
    [MaxLength(EmailErrorMaxLength)]
    public string? EmailLastError { get; set; }
    /// <summary>
    /// This field pairs with EmailLastError to hold the time of the last error.
    /// </summary>
    public DateTime? EmailLastErrorUtc { get; set; }

    public ICollection<Branch> Branches { get; set; } = new List<Branch>();

    public bool IsDeleted { get; set; }

    public DateTime? DeletedAtUtc { get; set; }
}
