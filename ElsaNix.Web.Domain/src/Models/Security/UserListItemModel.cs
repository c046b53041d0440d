/*
 * Describes one user for a list: the name, active and must-change-password flags, lockout end,
 * optional seller and branch with their names, and the roles.
 */
namespace ElsaNix.Web.Domain.Models.Security;

public class UserListItemModel
{
    public int Id { get; set; }

    public string UserName { get; set; } = "";

    public string? DisplayName { get; set; }

    public bool IsActive { get; set; }

    public bool MustChangePassword { get; set; }

    public DateTime? LockoutEndUtc { get; set; }

    public int? SellerId { get; set; }

    public int? BranchId { get; set; }

    public string? SellerName { get; set; }

    public string? BranchName { get; set; }

    public List<string> Roles { get; set; } = new();
}
