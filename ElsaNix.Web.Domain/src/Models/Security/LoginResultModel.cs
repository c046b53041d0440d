/*
 * Returns an access token with its expiry, a refresh token with its expiry, and whether the
 * password must be changed.
 */
namespace ElsaNix.Web.Domain.Models.Security;

public class LoginResultModel
{
    public string? Token { get; set; }

    public DateTime ExpiresAt { get; set; }

    public bool MustChangePassword { get; set; }

    public string RefreshToken { get; set; } = string.Empty;

    public DateTime RefreshTokenExpiresAt { get; set; }
}
