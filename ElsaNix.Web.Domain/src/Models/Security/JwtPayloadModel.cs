/*
 * Holds one token's claims: the user, an optional seller and branch, the roles, a
 * must-change-password flag and a token version; Roles starts empty.
 */
namespace ElsaNix.Web.Domain.Models.Security;

public class JwtPayloadModel
{
    public int UserId { get; set; }

    public string? UserName { get; set; }

    public int? SellerId { get; set; }

    public int? BranchId { get; set; }

    public IEnumerable<string> Roles { get; set; } = Enumerable.Empty<string>();

    public bool MustChangePassword { get; set; }

    public int TokenVersion { get; set; }
}
