/*
 * Login or refresh response pairing an access token and its expiry with a refresh token, that
 * token's expiry and a must-change-password flag.
 */
namespace ElsaNix.Web.Application.Dtos.Security;

/// <summary>
/// پاسخ ورود/تمدید نشست.
/// </summary>
public class LoginResponseDto
{
    public string Token { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool MustChangePassword { get; set; }
    public string RefreshToken { get; set; }
    public DateTime RefreshTokenExpiresAt { get; set; }
}
