using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Common.Public;
using ElsaNix.Web.Domain.Models.Security;

namespace ElsaNix.Web.API.Middleware;

/// <summary>
/// Gives a bodiless 401 (a missing, failed or revoked token) the API's error body. A token that the
/// JWT events marked with Items["TokenRevoked"] (revoked, or minted for another shop) answers with
/// <see cref="SecurityConstants.TokenRevokedCode"/>, so the client signs in again instead of retrying.
/// </summary>
public class AuthResultMiddleware(RequestDelegate next)
{
    public const string TokenRevokedMessage = "نشست شما باطل شده است؛ دوباره وارد شوید";

    public async Task InvokeAsync(HttpContext context)
    {
        await next(context);
        if (context.Response.StatusCode != StatusCodes.Status401Unauthorized || context.Response.HasStarted)
        {
            return;
        }
        if (context.Items["TokenRevoked"] is true)
        {
            await ApiProblem.WriteAsync(context, StatusCodes.Status401Unauthorized, TokenRevokedMessage,
                SecurityConstants.TokenRevokedCode, context.RequestAborted);
            return;
        }
        await ApiProblem.WriteAsync(context, StatusCodes.Status401Unauthorized,
            PublicMethods.GetAuthMessage(StatusCodes.Status401Unauthorized), ct: context.RequestAborted);
    }
}
