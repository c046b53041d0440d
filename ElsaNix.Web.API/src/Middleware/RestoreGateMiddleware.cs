using ElsaNix.Web.API.Platform;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.API.Middleware;

/// <summary>
/// While the requesting shop's database is being restored (<see cref="IDatabaseBackupService.IsRestoring"/>),
/// every other request gets 503 with Retry-After. Platform requests have no shop and pass.
/// </summary>
public class RestoreGateMiddleware(RequestDelegate next, IDatabaseBackupService backups)
{
    public const string RestoreInProgressCode = "RESTORE_IN_PROGRESS";

    public Task InvokeAsync(HttpContext context)
    {
        if (context.Items.ContainsKey(PlatformHost.RequestItem) || !backups.IsRestoring)
        {
            return next(context);
        }
        context.Response.Headers.RetryAfter = "30";
        return ApiProblem.WriteAsync(context, StatusCodes.Status503ServiceUnavailable,
            "بازیابی پایگاه داده در جریان است؛ چند لحظه بعد دوباره تلاش کنید", RestoreInProgressCode,
            context.RequestAborted);
    }
}
