using Serilog;

namespace ElsaNix.Web.API.Middleware;

/// <summary>
/// Logs an exception that escapes the MVC pipeline (ExceptionFilter handles those thrown by actions)
/// with the caller's user name and IP and MessageType "Error", so the database sink keeps it, then
/// rethrows it to the exception handler, which answers 500. A request the client aborted is not logged.
/// </summary>
public class LogExceptionMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        try
        {
            await next(context);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException && context.RequestAborted.IsCancellationRequested))
        {
            Log.ForContext("UserName", context.Items["UserName"]?.ToString())
               .ForContext("IP", context.Items["IP"]?.ToString())
               .ForContext("MessageType", "Error")
               .Error(ex, "❌ Unhandled exception in {Method} {Path}", context.Request.Method, context.Request.Path.Value);
            throw;
        }
    }
}
