/*
 * Request carrying only a refresh token, which defaults to an empty string.
 */
namespace ElsaNix.Web.Application.Dtos.Security;

/// <summary>درخواست تمدید نشست.</summary>
public class RefreshTokenRequestDto
{
    public string RefreshToken { get; set; } = string.Empty;
}
