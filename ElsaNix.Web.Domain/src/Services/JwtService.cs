/*
 * Builds a signed JWT for a user and returns it with its expiry time. Issuer, audience, signing
 * key and lifetime come from the "JwtSettings" configuration section. Claims come from the
 * payload, and a tenant claim is added only when the tenant accessor reports cloud mode. The same
 * `expires` value is used for the token's exp claim and for `ExpiresAt`, so callers see exactly
 * when the token stops being valid.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using ElsaNix.Web.Domain.Tenancy;
using ElsaNix.Web.Domain.Models.Security;
using ElsaNix.Web.Domain.Services.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;


namespace ElsaNix.Web.Domain.Services;

public class JwtService : IJwtService
{
    private readonly IConfiguration _configuration;
    private readonly ITenantAccessor _tenants;
    
    public JwtService(IConfiguration configuration, ITenantAccessor tenants)
    {
        _configuration = configuration;
        _tenants = tenants;
    }
    public JwtTokenResult GenerateToken(JwtPayloadModel payload)
    {
        string key = _configuration["JwtSettings:Key"]!;
        string? issuer = _configuration["JwtSettings:Issuer"];
        string? audience = _configuration["JwtSettings:Audience"];
        // The lifetime comes from configuration only when it parses as a positive integer. For
        // example, "0", "-5", "abc" or a missing setting all fall back to the default
        // `ExpiresMinutes` of a new `TokenLifetimeOptions`.
        int expiryMinutes = int.TryParse(_configuration["JwtSettings:ExpiresMinutes"], out var parsedMinutes) && parsedMinutes > 0
            ? parsedMinutes
            : new TokenLifetimeOptions().ExpiresMinutes;

        // A null user name becomes an empty Name claim, so the claim is always present. "tv"
        // carries the payload's token version.
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, payload.UserId.ToString()),
            new(ClaimTypes.Name, payload.UserName ?? string.Empty),
            new("tv", payload.TokenVersion.ToString()),
        };

        if (_tenants.IsCloud)
        {
            claims.Add(new Claim("tenant", _tenants.CurrentId));
        }

        if (payload.SellerId.HasValue)
        {
            claims.Add(new Claim("SellerId", payload.SellerId.Value.ToString()));
        }

        if (payload.BranchId.HasValue)
        {
            claims.Add(new Claim("BranchId", payload.BranchId.Value.ToString()));
        }

        if (payload.MustChangePassword)
        {
            claims.Add(new Claim("pwd_change_required", "true"));
        }

        // A null role list adds no role claims. Otherwise one `ClaimTypes.Role` claim is added per
        // entry, in the list's order.
        foreach (var role in payload.Roles ?? Enumerable.Empty<string>())
        {
            claims.Add(new Claim(ClaimTypes.Role, role));
        }

        // The key string's UTF-8 bytes are the HMAC-SHA256 secret, so whatever validates these
        // tokens must use the same string and encoding.
        var creds = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256);

        var expires = DateTime.UtcNow.AddMinutes(expiryMinutes);

        var token = new JwtSecurityToken(
            issuer: issuer,
            audience: audience,
            claims: claims,
            expires: expires,
            signingCredentials: creds);


        return new JwtTokenResult
        {
            Token = new JwtSecurityTokenHandler().WriteToken(token),
            ExpiresAt = expires,
        };
    }
} 
