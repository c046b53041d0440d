namespace ElsaNix.Web.Application.Dtos.Security;

/// <summary>
/// UserName has no default and is null until set. Roles starts as an empty list.
/// </summary>
public class JwtUser
{
    public int UserId { get; set; }
    public string UserName { get; set; }
    public List<string> Roles { get; set; } = new();

    /// <summary>حساب فروشنده: شناسهٔ فروشندهٔ مربوط.</summary>
    public int? SellerId { get; set; }

    /// <summary>حساب فروشگاه: شناسهٔ شعبهٔ مربوط.</summary>
    public int? BranchId { get; set; }
}
