using ElsaNix.Web.Domain.Entities.Audit;
using ElsaNix.Web.Domain.Entities.Org;
using ElsaNix.Web.Domain.Entities.Security;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Models.Common;
using ElsaNix.Web.Domain.Models.Security;
using ElsaNix.Web.Domain.Repositories.Audit;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Repositories.Org;
using ElsaNix.Web.Domain.Repositories.Security;
using ElsaNix.Web.Domain.Services.Interfaces;
using System.Text.Json;

namespace ElsaNix.Web.Domain.Services;

/// <summary>
/// پیاده‌سازی سرویس مدیریت کاربران.
///
/// • رمز فقط با <see cref="IPasswordHasherService"/> هش می‌شود؛ رمز خام هرگز ثبت یا ذخیره نمی‌شود.<br/>
/// • حذف فیزیکی نداریم — «فعال/غیرفعال» الگو است (<see cref="User.IsActive"/>).<br/>
/// • غیرفعال‌سازی یا گرفتن نقش Admin از آخرین ادمین فعال مجاز نیست: حفظ حداقل
///   یک ادمین فعال (<see cref="IUserRepository.CountActiveUsersInRoleAsync"/>) و منع
///   خودغیرفعالی چک می‌شوند.<br/>
/// • پس از هر تغییر دسترسی (نقش/غیرفعال‌سازی/شعبه/ریست رمز) نشست‌ها ابطال می‌شوند
///   (ضد جعل توکن).<br/>
/// • ممیزی (AuditEvent) انجام می‌شود؛ متن متادیتا حاوی رمز خام نیست.
/// </summary>
public class UserService : IUserService
{
    /// <summary>
    /// Paging bounds: page 0 or -3 becomes 1, pageSize 0 or -5 becomes 20, and 500 becomes 100.
    /// </summary>
    public const int DefaultPageSize = 20;
    public const int MaxPageSize = 100;
    public const int MaxSearchLength = 100;

    private const string UserNotFoundMessage = "کاربر یافت نشد";
    private const string LastAdminMessage = "حداقل یک ادمین فعال باید باقی بماند";

    private IUserRepository users;
    private IRoleRepository roles;
    private IUserRoleRepository userRoles;
    private IBranchRepository branches;
    private ISellerRepository sellers;
    private IPasswordHasherService passwordHasher;
    private ISessionService sessions;
    private IUnitOfWork uow;
    private IAuditLogRepository auditLogs;
    private ISubscriptionProvider? subscription;

    public UserService(IUserRepository users, IRoleRepository roles,
        IUserRoleRepository userRoles, IBranchRepository branches,
        ISellerRepository sellers, IPasswordHasherService passwordHasher,
        ISessionService sessions, IUnitOfWork uow, IAuditLogRepository auditLogs,
        ISubscriptionProvider? subscription = null)
    {
        this.users   = users;
        this.roles   = roles;
        this.userRoles = userRoles;
        this.branches  = branches;
        this.sellers   = sellers;
        this.passwordHasher = passwordHasher;
        this.sessions = sessions;
        this.uow    = uow;
        this.auditLogs = auditLogs;
        this.subscription = subscription;
    }

    #region خواندن

    public Task<PagedResult<UserListItemModel>> GetPagedAsync(string? search, int page,
        int pageSize, CancellationToken ct = default)
    {
        // A blank or whitespace-only search becomes null, so no filter is applied. Trimming
        // happens before the length check, so surrounding spaces do not count toward the limit.
        string? term = string.IsNullOrWhiteSpace(search) ? null : search.Trim();
        // محدودکردن طول عبارت (Guard): جلوگیری از عبارت جستجوی بسیار بلند (DoS).
        if (term is not null && term.Length > MaxSearchLength)
        {
            throw new DomainValidationException(
                $"عبارت جستجو حداکثر {MaxSearchLength} کاراکتر است");
        }

        page = Math.Max(1, page);
        // محدودسازی اندازه صفحه
        pageSize = pageSize <= 0 ? DefaultPageSize : Math.Min(pageSize, MaxPageSize);
        return users.GetPagedAsync(term, page, pageSize, ct);
    }

    public Task<List<Role>> GetRolesAsync(CancellationToken ct = default)
        => roles.GetListAsync(ct);

    #endregion

    #region ایجاد

    public async Task<int> CreateUserAsync(User user, string password,
        IEnumerable<string> roleNames, CancellationToken ct = default)
    {
        // The username must be checked first because PasswordPolicy.Validate also receives it.
        if (string.IsNullOrWhiteSpace(user.UserName))
        {
            throw new DomainValidationException("نام کاربری الزامی است");
        }

        // ابتدا اعتبار رمز و نام نمایشی؛ سپس یکتایی نام کاربری.
        PasswordPolicy.Validate(password, user.UserName);
        // Password and display name are validated before any database lookup. An invalid request
        // fails without touching the repositories.
        user.DisplayName = NormalizeDisplayName(user.DisplayName);

        if (await users.GetByUserNameAsync(user.UserName, ct) is not null)
        {
            throw new DomainValidationException("نام کاربری تکراری است");
        }

        // The seller is always taken from the resolved branch, so BranchId and SellerId cannot
        // disagree. A caller-supplied SellerId that does not own the branch is rejected inside
        // ResolveBranchAsync.
        Branch branch = await ResolveBranchAsync(user.SellerId, user.BranchId, ct);
        user.BranchId = branch.Id;
        user.SellerId = branch.SellerId;

        List<Role> resolved = await ResolveRolesAsync(roleNames, ct);
        // نقش‌های تفصیلی در پلن Pro/Business (مؤلفه‌ی مجوز)؛ بی‌پلن: مجاز.
        // کاربر تازه از هیچ نقشی شروع می‌کند.
        EnsureRolesInPlan([], resolved);

        // شمارش فعال‌ها سقف Free را اجرا می‌کند؛ کاربر تازه غیرفعال سقف را مصرف نمی‌کند.
        if (user.IsActive)
        {
            // Only an active new user is counted against the plan's user limit.
            await SubscriptionGuard.EnsureRoomForAsync(subscription, Limit.Users,
                () => users.CountActiveAsync(ct));
        }

        // The password is hashed before the transaction opens. A failure here leaves nothing to
        // roll back.
        user.PasswordHash = await passwordHasher.HashAsync(password);
        // رمز ادمین سازنده موقت است و کاربر باید عوض کند.
        user.MustChangePassword = true;

        // CreateUser + SaveChanges + CommitTransaction — هر ناموفقی rollback.
        await uow.BeginTransactionAsync(ct);
        try
        {
            users.Add(user);
            // The first save must run before the UserRole rows are built, because they and the
            // audit entry read user.Id.
            await uow.SaveChangesAsync(ct);

            foreach (Role r in resolved)
            {
                userRoles.Add(new UserRole { UserId = user.Id, RoleId = r.Id });
            }

            // If no roles were requested, AuditRoles returns without adding a row.
            AuditRoles(user, [], resolved.Select(r => r.Name)); // نقش‌های اولیه
            await uow.SaveChangesAsync(ct);
            await uow.CommitAsync(ct);

            return user.Id;
        }
        catch
        {
            // Every exception, including cancellation, rolls back both saves and is rethrown
            // unchanged.
            await uow.RollbackAsync(ct);
            throw;
        }
    }

    #endregion

    #region مدیریت دسترسی

    public async Task AssignRolesAsync(int actorUserId, int userId,
        IEnumerable<string> roleNames, CancellationToken ct = default)
    {
        User user = await users.GetByIdAsync(userId, ct)
            ?? throw new DomainValidationException(UserNotFoundMessage);

        List<Role> resolved = await ResolveRolesAsync(roleNames, ct);

        // فقط نقش‌های تازه مستلزم پلن‌اند و نقش‌های حفظ‌شده/حذف‌شده نه:
        // کاربران موجود (حتی Admin) بدون پلن مجاز می‌مانند و حذف آزاد است.
        List<string> current = await users.GetUserRolesAsync(userId, ct);
        EnsureRolesInPlan(current, resolved);

        // قفل‌گیری فقط برای حسابِ «فعال» ادمین آخر است؛ ادمینِ غیرفعال قبلاً قفل نکرده
        // — گرفتن نقشِ آن روا می‌ماند.
        bool hadAdmin = current.Contains("Admin", StringComparer.OrdinalIgnoreCase);
        bool keepsAdmin = resolved.Any(r => string.Equals(
            r.Name, "Admin", StringComparison.OrdinalIgnoreCase));
        if (hadAdmin && !keepsAdmin)
        {
            // Removing your own Admin role is refused before any count query runs.
            if (userId == actorUserId)
            {
                throw new DomainValidationException("نمی‌توانید نقش ادمین را از خودتان بگیرید");
            }
            
            // The count includes this user. A value of 1 or less means the user is the only active
            // admin. An inactive admin is not counted, so losing the role is allowed.
            if (user.IsActive && await users.CountActiveUsersInRoleAsync("Admin", ct) <= 1)
            {
                throw new DomainValidationException(LastAdminMessage);
            }
        }

        // حذف نقش‌های قدیمی و افزودن مرکب جدید
        foreach (UserRole old in await userRoles.GetByUserIdAsync(userId, ct))
        {
            userRoles.Remove(old);
        }

        foreach (Role r in resolved)
        {
            userRoles.Add(new UserRole { UserId = userId, RoleId = r.Id });
        }

        AuditRoles(user, current, resolved.Select(r => r.Name));

        // JWT access عمر 15-20 دق بدون بازبینی — بدون ابطال تا ۲۰ دق دسترسی فانتوم.
        await sessions.RevokeAsync(user, SessionRevocation.AccessTokensOnly, ct);
    }

    public async Task SetActiveAsync(int actorUserId, int userId, bool isActive,
        CancellationToken ct = default)
    {
        User user = await users.GetByIdAsync(userId, ct)
            ?? throw new DomainValidationException(UserNotFoundMessage);

        // This no-op returns before the self and last-admin checks. Deactivating an account that
        // is already inactive, even your own, succeeds silently.
        if (user.IsActive == isActive)
        {
            return;
        }

        if (!isActive)
        {
            if (userId == actorUserId)
            {
                throw new DomainValidationException("نمی‌توانید حساب خودتان را غیرفعال کنید");
            }
            
            // قفل‌گیری فقط برای حساب فعال ادمین آخر (غیرفعال قبلاً قفل نکرده).
            if ((await users.GetUserRolesAsync(userId, ct)).Contains(
                    "Admin", StringComparer.OrdinalIgnoreCase)
                && await users.CountActiveUsersInRoleAsync("Admin", ct) <= 1)
            {
                throw new DomainValidationException(LastAdminMessage);
            }
        }
        else
        {
            // فعال‌سازی کاربر غیرفعال سقف پلن را اجرا می‌کند.
            await SubscriptionGuard.EnsureRoomForAsync(subscription, Limit.Users,
                () => users.CountActiveAsync(ct));
        }

        user.IsActive = isActive;

        if (isActive)
        {
            await uow.SaveChangesAsync(ct);
        }
        else
        {
            // غیرفعال‌سازی: ابطال همه نشست‌ها.
            await sessions.RevokeAsync(user, SessionRevocation.AllSessions, ct);
        }
    }

    public async Task SetBranchAsync(int userId, int branchId, CancellationToken ct = default)
    {
        User user = await users.GetByIdAsync(userId, ct)
            ?? throw new DomainValidationException(UserNotFoundMessage);

        // No sellerId is passed, so only the branch's existence and the active state of the branch
        // and its seller are checked.
        Branch branch = await ResolveBranchAsync(null, branchId, ct);
        // Moving a user to their current branch returns early and keeps their sessions.
        if (user.BranchId == branch.Id && user.SellerId == branch.SellerId)
        {
            return;
        }

        user.BranchId = branch.Id;
        user.SellerId = branch.SellerId;

        await sessions.RevokeAsync(user, SessionRevocation.AccessTokensOnly, ct);
    }

    public async Task SetDisplayNameAsync(int userId, string? displayName,
        CancellationToken ct = default)
    {
        User user = await users.GetByIdAsync(userId, ct)
            ?? throw new DomainValidationException(UserNotFoundMessage);

        user.DisplayName = NormalizeDisplayName(displayName);
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// تریم و اعتبارسنجی نام نمایشی: خالی => null؛ سقف ۱۰۰ (هم‌سد DB/DTO).
    /// </summary>
    private static string? NormalizeDisplayName(string? value)
    {
        // A blank value clears the name. The 100-character limit applies after trimming, so 101
        // characters fail but 98 characters with 5 surrounding spaces pass.
        string? trimmed = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        if (trimmed is not null && trimmed.Length > User.DisplayNameMaxLength)
        {
            throw new DomainValidationException("نام نمایشی حداکثر 100 کاراکتر است");
        }

        return trimmed;
    }

    public async Task ResetPasswordAsync(int userId, string newPassword, CancellationToken ct = default)
    {
        User user = await users.GetByIdAsync(userId, ct)
            ?? throw new DomainValidationException(UserNotFoundMessage);

        PasswordPolicy.Validate(newPassword, user.UserName);

        user.PasswordHash = await passwordHasher.HashAsync(newPassword);
        user.MustChangePassword = true;
        // ریست = رفع قفل: ورود با رمز موقت بدون باز کردن حسابِ قفل میسر نیست.
        user.AccessFailedCount = 0;
        user.LockoutEndUtc = null;

        await sessions.RevokeAsync(user, SessionRevocation.AllSessions, ct);
    }

    public async Task UnlockAsync(int userId, CancellationToken ct = default)
    {
        User user = await users.GetByIdAsync(userId, ct)
            ?? throw new DomainValidationException(UserNotFoundMessage);

        // Unlocking leaves the password hash and MustChangePassword unchanged and does not revoke
        // sessions.
        user.AccessFailedCount = 0;
        user.LockoutEndUtc = null;

        // رفع قفل باید ممیزی شود.
        auditLogs.Add(AuditEvents.About("Unlock", user, null, null));

        await uow.SaveChangesAsync(ct);
    }

    public async Task RevokeSessionsAsync(int userId, CancellationToken ct = default)
    {
        User user = await users.GetByIdAsync(userId, ct)
            ?? throw new DomainValidationException(UserNotFoundMessage);

        // The audit entry is added before revocation, in the same order as UnlockAsync.
        auditLogs.Add(AuditEvents.About("RevokeSessions", user, null, null));

        await sessions.RevokeAsync(user, SessionRevocation.AllSessions, ct);
    }

    private void AuditRoles(User user, IEnumerable<string> before, IEnumerable<string> after)
    {
        // Both lists are sorted case-insensitively, so ["Seller","Admin"] and ["admin","seller"]
        // count as equal.
        List<string> prev = before.Order(StringComparer.OrdinalIgnoreCase).ToList();
        List<string> next = after.Order(StringComparer.OrdinalIgnoreCase).ToList();

        // انتساب همان نقش‌ها (مجموعه‌ها یکی) ردیف ممیزی نمی‌سازد.
        if (prev.SequenceEqual(next, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        // The metadata has the shape {"Roles":{"old":[...],"new":[...]}}. The @ only escapes the
        // keyword, and the JSON key is "new".
        string json = JsonSerializer.Serialize(
            new Dictionary<string, object?> { ["Roles"] = new { old = prev, @new = next } });
        auditLogs.Add(AuditEvents.About("RolesChanged", user, null, json));
    }

    #endregion

    #region مسائل کمکی و Resolve

    /// <summary>
    /// اعتبارسنجی شعبه. شعبه الزامی و باید فعال باشد.
    /// SellerId در صورت ارائه باید با شعبه همگام باشد.
    /// شعبه فعال باشد و فروشنده نیز فعال باشد.
    /// </summary>
    private async Task<Branch> ResolveBranchAsync(int? sellerId, int? branchId, CancellationToken ct)
    {
        // شعبه باید معلوم باشد — کاربر بدون شعبه مجاز نیست.
        if (branchId is null or <= 0)
        {
            // Both null and any value of 0 or below count as a missing branch.
            throw new DomainValidationException("شعبه‌ی کاربر الزامی است");
        }

        Branch? branch = await branches.GetByIdAsync(branchId.Value, ct);
        if (branch is null)
        {
            throw new DomainValidationException("شعبه یافت نشد");
        }

        // Ownership is checked only when a seller was supplied, and before the active checks.
        if (sellerId.HasValue && sellerId.Value != branch.SellerId)
        {
            throw new DomainValidationException("این شعبه متعلق به فروشنده‌ی انتخاب‌شده نیست");
        }

        // شعبه باید فعال باشد.
        if (!branch.IsActive)
        {
            throw new DomainValidationException("شعبه غیرفعال است");
        }

        // فروشنده نیز باید فعال باشد.
        Seller? seller = await sellers.GetByIdAsync(branch.SellerId, ct);
        // A seller that is missing is rejected the same way as an inactive one.
        if (seller is null || !seller.IsActive)
        {
            throw new DomainValidationException("فروشنده‌ی این شعبه غیرفعال است");
        }

        return branch;
    }

    /// <summary>
    /// مجوز پلن: افزودن نقشِ غیرادمینِ تازه نیازمند قابلیت نقش‌های تفصیلی است —
    /// نقش‌های حفظ‌شده/حذف‌شده و Admin از این بررسی مستقلند.
    /// </summary>
    private void EnsureRolesInPlan(IEnumerable<string> current, IEnumerable<Role> resolved)
    {
        var had = current.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Admin never requires DetailedRoles. Any other role already in current passes even
        // without the feature.
        if (resolved.Any(r => !string.Equals(r.Name, "Admin",
            StringComparison.OrdinalIgnoreCase) && !had.Contains(r.Name)))
        {
            SubscriptionGuard.Require(subscription, Feature.DetailedRoles);
        }
    }

    /// <summary>
    /// تبدیل نام‌ها یا شناسه‌های نقش به <see cref="Role"/>.
    /// نقش نامشخص رد می‌شود (Better: 400 زودهنگام — نه 500 با FK-error).
    /// </summary>
    private async Task<List<Role>> ResolveRolesAsync(IEnumerable<string> roleTokens, CancellationToken ct)
    {
        // A null list is treated as empty and blank tokens are dropped. "admin" and " Admin "
        // collapse to one token. An empty result is allowed and leaves the user with no roles.
        var seen = new HashSet<string>(
            (roleTokens ?? []).Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim()),
            StringComparer.OrdinalIgnoreCase);

        var result = new List<Role>();
        foreach (string token in seen)
        {
            // نام نقش یا شناسه عددی.
            Role? role = int.TryParse(token, out int roleId)
                ? await roles.GetByIdAsync(roleId, ct)
                : await roles.GetByNameAsync(token, ct);
            if (role is null)
            {
                throw new DomainValidationException($"نقش «{token}» یافت نشد");
            }

            // A role's name and its numeric id can both appear as tokens. Deduplicating by Id
            // keeps only one UserRole row for that role.
            if (result.All(r => r.Id != role.Id))
            {
                result.Add(role);
            }
        }

        return result;
    }

    #endregion
}
