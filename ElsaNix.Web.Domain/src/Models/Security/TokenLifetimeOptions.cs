/*
 * Settings read from the "JwtSettings" section; the defaults are 15 minutes, 7 days and a
 * 30-second refresh reuse grace.
 */
namespace ElsaNix.Web.Domain.Models.Security;

public class TokenLifetimeOptions
{
    public const string SectionName = "JwtSettings";

    public int ExpiresMinutes { get; set; } = 15;

    public int RefreshTokenDays { get; set; } = 7;

    public int RefreshReuseGraceSeconds { get; set; } = 30;
}
