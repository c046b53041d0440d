using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ElsaNix.Web.Domain.Entities.Security;

/// <summary>
/// One issued refresh token, stored as a hash. Rotation revokes it and names its successor's hash.
/// </summary>
[Table("RefreshTokens", Schema = "Security")]
public class RefreshToken
{
    [Key]
    public int Id { get; set; }

    public int UserId { get; set; }
    [ForeignKey(nameof(UserId))]
    public User User { get; set; } = null!;

    [Required, MaxLength(128)]
    public string TokenHash { get; set; } = null!;

    public DateTime CreatedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }
    public DateTime? RevokedUtc { get; set; }

    [MaxLength(128)]
    public string? ReplacedByTokenHash { get; set; }
}
