namespace ElsaNix.Web.Application.Dtos.Security;

public class UserCreateRequestDto
{
    public string UserName { get; set; }
    public string Password { get; set; }
    public List<string> Roles { get; set; } = new();

    /// <summary>نام نمایشی کاربر در فهرست‌ها.</summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// IsActive defaults to true, so an omitted value reads as active. Roles starts as an empty
    /// list.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>حساب فروشنده: شناسهٔ فروشنده.</summary>
    public int? SellerId { get; set; }

    /// <summary>حساب فروشگاه: شناسهٔ شعبه.</summary>
    public int? BranchId { get; set; }
}
