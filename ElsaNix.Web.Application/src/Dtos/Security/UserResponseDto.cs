namespace ElsaNix.Web.Application.Dtos.Security;

public class UserResponseDto
{
    public int Id { get; set; }
    public string UserName { get; set; } = "";

    /// <summary>نام نمایشی در فهرست‌ها.</summary>
    public string? DisplayName { get; set; }

    public bool IsActive { get; set; }

    /// <summary>
    /// true یعنی کاربر باید رمز خود را عوض کند.
    /// </summary>
    public bool MustChangePassword { get; set; }

    /// <summary>
    /// Unlike the lockout end in AccountLockedResponseDto, LockoutEndUtc here is nullable.
    /// </summary>
    public bool IsLockedOut { get; set; }
    public DateTime? LockoutEndUtc { get; set; }

    /// <summary>حساب فروشنده: شناسهٔ فروشنده.</summary>
    public int? SellerId { get; set; }

    /// <summary>حساب فروشگاه: شناسهٔ شعبه.</summary>
    public int? BranchId { get; set; }
    /// <summary>
    /// Display names sit beside the ids and are nullable like them.
    /// </summary>
    public string? SellerName { get; set; }
    public string? BranchName { get; set; }

    public List<string> Roles { get; set; } = new();
}
