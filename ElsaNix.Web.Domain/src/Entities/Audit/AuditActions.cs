namespace ElsaNix.Web.Domain.Entities.Audit;

/// <summary>القيم التي تُكتب في AuditLog.Action.</summary>
public static class AuditActions
{
    /// <summary>
    /// Each value goes into AuditLog.Action and must fit ActionMaxLength (30); the longest here,
    /// RevokeSessions, is 14 characters. A new action also has to be added to All, or display lists
    /// will not offer it.
    /// </summary>
    public const string Create = "Create";
    public const string Update = "Update";
    public const string Delete = "Delete";
    /// <summary>نجاح دخول.</summary>
    public const string Login = "Login";
    /// <summary>محاولة دخول بكلمة او اسم خاطئ.</summary>
    public const string LoginFailed = "LoginFailed";
    /// <summary>قفل الحساب بعد محاولات فاشلة.</summary>
    public const string AccountLocked = "AccountLocked";
    /// <summary>خروج المستخدم بنفسه.</summary>
    public const string Logout = "Logout";
    /// <summary>رفع القفل يدويا.</summary>
    public const string Unlock = "Unlock";
    /// <summary>انهاء جلسات المستخدم.</summary>
    public const string RevokeSessions = "RevokeSessions";
    /// <summary>تغير دور المستخدم او صلاحياته الخاصة.</summary>
    public const string RolesChanged = "RolesChanged";
    /// <summary>تصدير البيانات الى ملف الاكسل.</summary>
    public const string Export = "Export";
    /// <summary>تحميل ملف اكسل وتنفيذه.</summary>
    public const string Import = "Import";
    /// <summary>طلب نسخة احتياطية.</summary>
    public const string Backup = "Backup";
    /// <summary>رفع ملف نسخة واستبدال المحتوى بنجاح.</summary>
    public const string Restore = "Restore";

    /// <summary>كل الافعال المعروفة، للوائح العرض.</summary>
    public static readonly string[] All =
    {
        Create, Update, Delete,
        Login, LoginFailed, AccountLocked, Logout, Unlock, RevokeSessions, RolesChanged,
        Export, Import, Backup, Restore
    };
}
