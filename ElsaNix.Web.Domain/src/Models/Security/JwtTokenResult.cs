/*
 * Pairs a token string with the time at which it expires.
 */
namespace ElsaNix.Web.Domain.Models.Security;

public class JwtTokenResult
{
    public string? Token { get; set; }

    public DateTime ExpiresAt { get; set; }
}
