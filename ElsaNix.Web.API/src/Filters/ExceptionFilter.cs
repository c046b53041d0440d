/*
 * Turns an exception thrown by an MVC action into a problem response. Each known exception type
 * gets its own status code and message through ApiProblem.Result and is logged as a Warning. The
 * log carries the user name and IP taken from HttpContext.Items. Plan and subscription exceptions
 * reuse FeatureGateFilter's builders, so a thrown exception and the gate itself produce the same
 * body. Anything unmatched is logged as an Error and answered with a 500 and a correlation id.
 */
using CorrelationId.Abstractions;
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Licensing;
using ElsaNix.Web.Application.Dtos.Security;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Licensing;
using ElsaNix.Web.Domain.Models.Security;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Serilog;

namespace ElsaNix.Web.API.Filters;

public class ExceptionFilter : IExceptionFilter
{
    /// <summary>
    /// Optional so the filter can be built without the correlation package; when it is null, the
    /// default branch falls back to ApiProblem.TraceId.
    /// </summary>
    private readonly ICorrelationContextAccessor? _correlationContext;

    public ExceptionFilter(ICorrelationContextAccessor? correlationContext = null)
    {
        _correlationContext = correlationContext;
    }

    public const string InternalErrorMessage = "خطای داخلی سرور رخ داد. در صورت تکرار، شناسه پیگیری را به پشتیبانی اعلام کنید";
    public const string ForbiddenMessage = "دسترسی به این عملیات مجاز نیست";
    public const string RequestCanceledMessage = "درخواست لغو شد";
    public const string PayloadTooLargeMessage = "حجم فایل یا درخواست بیشتر از حد مجاز است";

    // Not a real HTTP status code - 499 is nginx's convention for "client closed the
    // connection before the server could respond"; the client itself never sees this response.
    public const int StatusClientClosedRequest = 499;

    public void OnException(ExceptionContext context)
    {
        var http = context.HttpContext;
        var log = Log.ForContext("UserName", http.Items["UserName"]?.ToString())
                     .ForContext("IP", http.Items["IP"]?.ToString())
                     .ForContext("MessageType", "Error");
        var action = context.ActionDescriptor.DisplayName;

        var exception = context.Exception;

        // Cases are tested top to bottom, and a subclass matches its base type's case, so a new
        // exception type must be placed before any case for a type it derives from.
        switch (exception)
        {
            case DomainValidationException ve:
                log.Warning("⚠️ Validation failed in {Action}: {Reason}", action, ve.Message);
                context.Result = ApiProblem.Result(http, StatusCodes.Status400BadRequest, ve.Message); break;

            case EntityNotFoundException nf:
                log.Warning("⚠️ NotFound in {Action}: {Reason}", action, nf.Message);
                context.Result = ApiProblem.Result(http, StatusCodes.Status404NotFound, nf.Message); break;

            case AccountLockedException ale:
                log.Warning("⚠️ {Action} refused for locked account until {LockoutEndUtc}", action, ale.LockoutEndUtc);
                // The 423 body carries LockoutEndUtc so the client can tell when a retry can
                // succeed.
                context.Result = ApiProblem.Result(http, StatusCodes.Status423Locked, ale.Message,
                    new AccountLockedResponseDto { Code = "ACCOUNT_LOCKED", LockoutEndUtc = ale.LockoutEndUtc }); break;

            case InvalidRefreshTokenException:
                log.Warning("⚠️ {Action} refused: refresh token cannot be used", action);
                // Here the extra argument is only the code string, not a DTO.
                context.Result = ApiProblem.Result(http, StatusCodes.Status401Unauthorized,
                    exception.Message, "INVALID_REFRESH_TOKEN"); break;

            case FeatureNotInPlanException fnp:
                log.Warning("⚠️ {Action} refused: feature {Feature} is not in the subscription", action, fnp.Feature);
                context.Result = FeatureGateFilter.FeatureNotInPlan(http, fnp); break;

            case SubscriptionExpiredException sex:
                log.Warning("⚠️ {Action} refused: feature {Feature} is read-only (subscription expired)", action, sex.Feature);
                context.Result = FeatureGateFilter.SubscriptionExpired(http, sex); break;

            case PlanLimitReachedException pl:
                log.Warning("⚠️ {Action} refused: {Limit} limit {Max} reached", action, pl.Limit, pl.Max);
                // Limit is rendered with ToString, so the client sees its name, not a number.
                context.Result = ApiProblem.Result(http, StatusCodes.Status403Forbidden, pl.Message,
                    new PlanLimitReachedResponseDto { Code = "PLAN_LIMIT_REACHED", Limit = pl.Limit.ToString(), Max = pl.Max }); break;

            case UnauthorizedAccessException ue:
                log.Warning("⚠️ Forbidden in {Action}: {Reason}", action, ue.Message);
                // The exception message is only logged; the client always gets the fixed
                // ForbiddenMessage.
                context.Result = ApiProblem.Result(http, StatusCodes.Status403Forbidden, ForbiddenMessage); break;

            // Only a 413 is handled here; a BadHttpRequestException with any other status code
            // falls to default and becomes a 500.
            case BadHttpRequestException bad when bad.StatusCode == StatusCodes.Status413PayloadTooLarge:
                log.Warning("⚠️ {Action} refused: {Reason}", action, bad.Message);
                context.Result = ApiProblem.Result(http, StatusCodes.Status413PayloadTooLarge, PayloadTooLargeMessage); break;

            // A cancellation not caused by RequestAborted, such as one from an internal timeout
            // token, fails this guard and is reported as a 500.
            case OperationCanceledException when http.RequestAborted.IsCancellationRequested:
                // Client aborted the connection - not a bug: log quietly as 499 rather than
                // falling through to the real-error branch below.
                log.Information("[{Action}] Request canceled by client", action);
                context.Result = ApiProblem.Result(http, StatusClientClosedRequest, RequestCanceledMessage); break;

            default:
                // The accessor's id is preferred and TraceId is the fallback; the same value is
                // both logged and returned, so a support report can be matched to the log line.
                var correlationId = _correlationContext?.CorrelationContext?.CorrelationId
                    ?? ApiProblem.TraceId(http);

                log.Error(context.Exception, "❌ Exception in {Action}. CorrelationId: {CorrelationId}", action, correlationId);

                // Only the generic message and the id go to the client; exception details stay in
                // the log.
                context.Result = ApiProblem.Result(http, StatusCodes.Status500InternalServerError, InternalErrorMessage, correlationId); break;
        }

        // Without this, MVC would rethrow the exception and ignore the Result set above.
        context.ExceptionHandled = true;
    }
}
