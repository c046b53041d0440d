namespace ElsaNix.Web.API.Middleware;

/// <summary>
/// Adds the response headers every answer carries. They are set when the response starts, so the
/// exception handler's cleared responses get them too. The front end's Content-Security-Policy is
/// set by <see cref="WebAppHosting"/> for its own responses only.
/// </summary>
public class SecurityHeadersMiddleware(RequestDelegate next)
{
    public Task InvokeAsync(HttpContext context)
    {
        context.Response.OnStarting(() =>
        {
            var headers = context.Response.Headers;
            headers.XContentTypeOptions = "nosniff";
            headers.XFrameOptions = "DENY";
            headers["Referrer-Policy"] = "no-referrer";
            return Task.CompletedTask;
        });
        return next(context);
    }
}
