using System.Globalization;
using System.Text.Json;
using ElsaNix.Web.Domain.Entities.Security;

namespace ElsaNix.Web.Domain.Entities.Audit;

/// <summary>
/// منشئات جاهزة لاسطر سجل المراقبة.
/// </summary>
public static class AuditEvents
{
    /// <summary>كيان نظام لرصد النسخ الاحتياطية دون جدول جديد.</summary>
    public const string BackupEntityType = "Backup";
    /// <summary>
    /// Builds on About and also records the user as the actor, so the user is both subject and
    /// performer. None of these builders set OccurredAtUtc, Ip or UserAgent.
    /// </summary>
    public static AuditLog BySubject(string action, User user, string? reason = null)
    {
        var a = About(action, user, reason);
        a.UserId = user.Id;
        a.UserName = user.UserName;
        a.BranchId = user.BranchId;
        return a;
    }

    /// <summary>محاولة ضد حساب غير موجود: لا يربط بمعرف جدول ولكن يبقى الاسم مثبتا للمراجعة.</summary>
    public static AuditLog UnknownUser(string action, string userName, string reason) =>
        new()
        {
            Action = action,
            UserName = userName.Length <= AuditLog.UserNameMaxLength
                ? userName
                : userName[..AuditLog.UserNameMaxLength],
            Changes = Reason(reason)
        };

    /// <summary>
    /// The id is formatted with the invariant culture so it has the same digits on any server.
    /// Explicit changes take priority over reason; when both are null, Changes stays null.
    /// </summary>
    public static AuditLog About(string action, User user, string? reason = null,
        string? changes = null) => new()
        {
            Action = action,
            EntityType = "User",
            EntityId = user.Id.ToString(CultureInfo.InvariantCulture),
            EntityLabel = user.UserName,
            Changes = changes ?? (reason is null ? null : Reason(reason))
        };

    /// <summary>صف واحد لاستيراد كامل، فلا تتكرر عشرات الاصناف في السجل.</summary>
    public static AuditLog Bulk(string action, string entityType, Dictionary<string, int> counts) => new()
    {
        Action = action,
        EntityType = entityType,
        EntityLabel = "Excel",
        Changes = JsonSerializer.Serialize(counts.ToDictionary(c => c.Key, c => (object)new { c.Value }))
    };

    /// <summary>صف عن ملف نسخة: الاسم في Label ففلترة جدول المراجعة تعمل على الاسم دون فك JSON.</summary>
    public static AuditLog BackupFile(string action, string fileName,
        Dictionary<string, object>? values = null) => new()
    {
        Action = action,
        EntityType = BackupEntityType,
        EntityLabel = fileName.Length <= AuditLog.EntityLabelMaxLength
            ? fileName : fileName[..AuditLog.EntityLabelMaxLength],
        Changes = values is null || values.Count == 0 ? null : JsonSerializer.Serialize(
            values.ToDictionary(v => v.Key, v => (object)new { v.Value }))
    };

    /// <summary>
    /// Uses the same {"Key":{"Value":...}} shape as Bulk and BackupFile; for example, "bad
    /// password" becomes {"Reason":{"Value":"bad password"}}.
    /// </summary>
    private static string Reason(string reason) => JsonSerializer.Serialize(
        new Dictionary<string, object> { ["Reason"] = new { Value = reason } });
}
