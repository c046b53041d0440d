/*
 * Turns a JwtPayloadModel into a JwtTokenResult synchronously, with no cancellation.
 */
using ElsaNix.Web.Domain.Models.Security;

namespace ElsaNix.Web.Domain.Services.Interfaces;

public interface IJwtService
{
    JwtTokenResult GenerateToken(JwtPayloadModel payload);
}
