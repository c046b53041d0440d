using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ElsaNix.Web.Domain.Entities.Org;

namespace ElsaNix.Web.Domain.Entities.Security;

/// <summary>
/// A sign-in account. SellerId and BranchId are the user's home seller and branch (null for none).
/// TokenVersion grows when sessions are revoked, so older access tokens stop validating.
/// </summary>
[Table("Users", Schema = "Security")]
public class User
{
    public const int UserNameMaxLength = 100;
    public const int DisplayNameMaxLength = 100;

    [Key]
    public int Id { get; set; }

    [Required, MaxLength(UserNameMaxLength)]
    public string UserName { get; set; } = null!;

    [MaxLength(DisplayNameMaxLength)]
    public string? DisplayName { get; set; }

    [Required]
    public string PasswordHash { get; set; } = null!;

    public bool IsActive { get; set; } = true;

    public bool MustChangePassword { get; set; }

    public int AccessFailedCount { get; set; }

    public DateTime? LockoutEndUtc { get; set; }

    public int TokenVersion { get; set; }

    public int? SellerId { get; set; }
    [ForeignKey(nameof(SellerId))]
    public Seller? Seller { get; set; }

    public int? BranchId { get; set; }
    [ForeignKey(nameof(BranchId))]
    public Branch? Branch { get; set; }

    public ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();
}

/// <summary>
/// A role by name; the names are those of RoleNames.
/// </summary>
[Table("Roles", Schema = "Security")]
public class Role
{
    [Key]
    public int Id { get; set; }

    [Required, MaxLength(50)]
    public string Name { get; set; } = null!;
}

/// <summary>
/// Links a user to a role. The pair UserId and RoleId is the key.
/// </summary>
[Table("UserRoles", Schema = "Security")]
public class UserRole
{
    public int UserId { get; set; }
    [ForeignKey(nameof(UserId))]
    public User User { get; set; } = null!;

    public int RoleId { get; set; }
    [ForeignKey(nameof(RoleId))]
    public Role Role { get; set; } = null!;
}
