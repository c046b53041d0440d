using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Security;

namespace ElsaNix.Web.Domain.Services.Interfaces;

/// <summary>نتیجهٔ Resolve برای دسترسی ادمین (چرخش رمز Bootstrap).</summary>
public enum AdminResetOutcome
{
    /// <summary>پسورد ذخیره و OK.</summary>
    Reset,
    /// <summary>کاربر موجود نبود.</summary>
    UserNotFound,
    /// <summary>کاربر غیرادمین بود (ممیزی می‌شود).</summary>
    NotAnAdmin,
    /// <summary>تنها ادمین فعال — Refused.</summary>
    LastActiveAdminRefused,
    /// <summary>کاربر غیرفعال.</summary>
    UserInactive,
    /// <summary>No admin exists to reset.</summary>
    NoAdmin,
    /// <summary>No name was given and several admins exist, none with the default name.</summary>
    Ambiguous,
}

/// <summary>نتیجهٔ کامل با فهرست ادمین‌های فعال (برای ممیزی و پیام‌رسانی).</summary>
/// <param name="Outcome">نتیجه</param>
/// <param name="UserName">نام کاربری واردشده</param>
/// <param name="Admins">فهرست ادمین‌های فعال موجود</param>
public sealed record AdminResetResult(
    AdminResetOutcome Outcome,
    string UserName,
    IReadOnlyList<string> Admins);

/// <summary>سرویس مدیریت کاربران به‌درخواست ادمین. بدون ثبت‌نام عمومی.</summary>
public interface IUserService
{
    #region Query
    /// <summary>
    /// اعتبارسنجی و محدودسازی صفحه‌بندی.
    /// The page and pageSize arguments select one slice of the search results.
    /// </summary>
    Task<PagedResult<UserListItemModel>> GetPagedAsync(string? search, int page,
        int pageSize, CancellationToken ct = default);

    /// <summary>نقش‌ها.</summary>
    Task<List<Role>> GetRolesAsync(CancellationToken ct = default);
    #endregion

    #region Mutation
    /// <summary>ایجاد کاربر تازه.
    /// شعبه الزامی است، شعبه و فروشنده‌ی آن باید فعال باشند.</summary>
    // Returns the new user's Id.
    public Task<int> CreateUserAsync(User user, string password, IEnumerable<string> roleNames,
        CancellationToken ct = default);

    /// <summary>تخصیص مرکب نقش‌ها.
    /// actorUserId is the user making the change and is kept apart from the target userId.
    /// </summary>
    Task AssignRolesAsync(int actorUserId, int userId, IEnumerable<string> roleNames, CancellationToken ct = default);

    /// <summary>فعال/غیرفعال.
    /// Takes an actor like AssignRolesAsync; the setters below take only the target.
    /// </summary>
    Task SetActiveAsync(int actorUserId, int userId, bool isActive, CancellationToken ct = default);

    /// <summary>تغییر شعبه.</summary>
    Task SetBranchAsync(int userId, int branchId, CancellationToken ct = default);

    /// <summary>نام نمایشی دلخواه (null/تهی = خالی کردن).</summary>
    Task SetDisplayNameAsync(int userId, string? displayName, CancellationToken ct = default);

    /// <summary>بازنشانی رمز توسط ادمین.</summary>
    Task ResetPasswordAsync(int userId, string newPassword, CancellationToken ct = default);

    /// <summary>رفع قفل (AccessFailedCount=0 + LockoutEndUtc=null).</summary>
    Task UnlockAsync(int userId, CancellationToken ct = default);

    /// <summary>ابطال همه نشست‌های کاربر.</summary>
    Task RevokeSessionsAsync(int userId, CancellationToken ct = default);
    #endregion
}
