using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ElsaNix.Web.Domain.Entities.Org;

/// <summary>
/// ترخيص الاستخدام المستورد من ملف الترخيص.
/// </summary>
[Table("Licenses", Schema = "Org")]
public class License
{
    /// <summary>
    /// Column limits for LicenseId and ActivationCode; Content has no length limit.
    /// </summary>
    public const int LicenseIdMaxLength = 64;
    public const int ActivationCodeMaxLength = 32;

    public int Id { get; set; }

    /// <summary>رقم الترخيص الفريد القادم من ملف الترخيص.</summary>
    [MaxLength(LicenseIdMaxLength)]
    public string LicenseId { get; set; } = string.Empty;

    /// <summary>محتوى ملف الترخيص كما استلمه العميل.</summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// No default is set, so it stays DateTime.MinValue unless the import fills it.
    /// ImportedByUserId is null when no user is recorded.
    /// </summary>
    public DateTime ImportedAtUtc { get; set; }
    public int? ImportedByUserId { get; set; }

    /// <summary>كود تفعيل اختياري.</summary>
    [MaxLength(ActivationCodeMaxLength)]
    public string? ActivationCode { get; set; }

    /// <summary>لحظة ايقاف الترخيص.</summary>
    public DateTime? StoppedUtc { get; set; }
}
