using System.Security.Claims;

namespace ElsaNix.Web.API.Middleware;

/// <summary>
/// Stores the signed-in user's name and the client IP in HttpContext.Items ("UserName", "IP"), where
/// the controllers and the logging filters read them. Runs after authentication, so anonymous
/// requests get a null user name.
/// </summary>
public class ContextEnrichmentMiddleware(RequestDelegate next)
{
    public Task InvokeAsync(HttpContext context)
    {
        context.Items["UserName"] = context.User.FindFirst(ClaimTypes.Name)?.Value;
        context.Items["IP"] = context.Connection.RemoteIpAddress?.ToString();
        return next(context);
    }
}
