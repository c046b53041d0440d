using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ElsaNix.Web.Domain.Entities.Audit;

/// <summary>
/// قيد في سجل مراقبة النظام، يكتب عند كل عملية حساسة.
/// </summary>
[Table("AuditLogs", Schema = "Audit")]
public class AuditLog
{
    /// <summary>
    /// Column limits. AuditEvents shortens only UserName and EntityLabel to fit, so callers must
    /// size the other fields themselves.
    /// </summary>
    public const int ActionMaxLength = 30;
    public const int EntityTypeMaxLength = 50;
    public const int EntityIdMaxLength = 50;
    public const int EntityLabelMaxLength = 200;
    public const int UserNameMaxLength = 100;
    public const int IpMaxLength = 64;
    public const int UserAgentMaxLength = 500;

    /// <summary>
    /// Uses long because one row is written for every sensitive action, which can go beyond the int
    /// range.
    /// </summary>
    [Key]
    public long Id { get; set; }

    /// <summary>لحظة العملية بتوقيت UTC.</summary>
    public DateTime OccurredAtUtc { get; set; }

    /// <summary>منفذ العملية، فارغ حين لا يُعرف المستخدم.</summary>
    public int? UserId { get; set; }

    [MaxLength(UserNameMaxLength)]
    public string? UserName { get; set; }

    /// <summary>الفرع الذي كان المستخدم فيه عند العملية.</summary>
    public int? BranchId { get; set; }

    /// <summary>اسم الكيان الصافي مثل Sale او Product او User، للترجمة في العرض.</summary>
    [MaxLength(EntityTypeMaxLength)]
    public string? EntityType { get; set; }

    /// <summary>
    /// Stored as text so that keys which are not integers also fit; About writes the int id here.
    /// </summary>
    [MaxLength(EntityIdMaxLength)]
    public string? EntityId { get; set; }

    /// <summary>اسم مقروء للكيان.</summary>
    [MaxLength(EntityLabelMaxLength)]
    public string? EntityLabel { get; set; }

    /// <summary>ماذا تغير بالضبط، بصيغة JSON حسب الفعل.</summary>
    public string? Changes { get; set; }

    /// <summary>عنوان IP للطلب.</summary>
    [MaxLength(IpMaxLength)]
    public string? Ip { get; set; }

    [MaxLength(UserAgentMaxLength)]
    public string? UserAgent { get; set; }

    /// <summary>
    /// Under DataAnnotations validation, [Required] rejects the empty default, so Action must be
    /// set, normally from AuditActions.
    /// </summary>
    [Required, MaxLength(ActionMaxLength)]
    public string Action { get; set; } = string.Empty;
}
