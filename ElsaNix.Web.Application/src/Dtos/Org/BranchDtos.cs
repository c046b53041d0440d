/*
 * Request and response shapes for branches. Creating a branch names its owning SellerId and an
 * active flag, while an update changes only the name and address.
 */
namespace ElsaNix.Web.Application.Dtos.Org;

public class BranchRequestDto
{
    public int SellerId { get; set; }
    public string Name { get; set; } = "";
    public string? Address { get; set; }
    /// <summary>
    /// Defaults to true, so a create request that omits IsActive makes an active branch.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>ویرایش نام و آدرس شعبه؛ وضعیت جدا تغییر می‌کند.</summary>
public class BranchUpdateRequestDto
{
    public string Name { get; set; } = "";
    public string? Address { get; set; }
}

public class BranchResponseDto
{
    public int Id { get; set; }
    public int SellerId { get; set; }
    public string? SellerName { get; set; }
    public string Name { get; set; } = "";
    public string? Address { get; set; }
    public bool IsActive { get; set; }
}
