using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Application.Dtos.Licensing;
using ElsaNix.Web.Domain.Licensing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Serilog;

namespace ElsaNix.Web.API.Filters;

/// <summary>
/// Subscription feature gate (the [RequiresFeature] contract's enforcement). Runs in the
/// authorization phase; endpoints without a required feature pass through.
/// </summary>
public class FeatureGateFilter : IAuthorizationFilter
{
    private readonly ISubscriptionProvider _subscription;

    public FeatureGateFilter(ISubscriptionProvider subscription)
    {
        _subscription = subscription;
    }

    public void OnAuthorization(AuthorizationFilterContext context)
    {
        // Endpoints whose resolved gate is not a RequiresFeatureAttribute pass through.
        var required = FeatureGate.Resolve(context.ActionDescriptor.EndpointMetadata) as RequiresFeatureAttribute;
        if (required is null) return;  // open endpoint - no gate supplied

        var subscription = _subscription.Current;
        if (subscription.Has(required.Feature)) return;  // in the plan, any verb

        // An expired subscription still allows reads of the feature; both refusals are 403.
        var expired = subscription.CanRead(required.Feature);
        // CanRead being true while Has is false is treated as an expired feature. Reads pass,
        // while writes and features never in the plan fall through to a 403.
        if (expired && FeatureGate.IsRead(context.HttpContext.Request.Method,
                context.ActionDescriptor.EndpointMetadata)) return;

        // MessageType "Error" means the database sink also records this refusal.
        Log.ForContext("UserName", context.HttpContext.Items["UserName"]?.ToString())
            .ForContext("MessageType", "Error")
            .Warning("⚠️ {Action} refused: feature {Feature} is {State}", context.ActionDescriptor.DisplayName,
                required.Feature, expired ? "read-only (subscription expired)" : "not in the subscription");
        // The exceptions are only built so the response matches the one ExceptionFilter produces;
        // they are never thrown here.
        context.Result = expired
            ? SubscriptionExpired(context.HttpContext, new SubscriptionExpiredException(required.Feature))
            : FeatureNotInPlan(context.HttpContext, new FeatureNotInPlanException(required.Feature));
    }

    /// <summary>
    /// 403 for a feature that is not in the plan; shared by this gate and ExceptionFilter.
    /// </summary>
    public static ObjectResult FeatureNotInPlan(HttpContext http, FeatureNotInPlanException ex) =>
        ApiProblem.Result(http, StatusCodes.Status403Forbidden, ex.Message,
            new FeatureNotInPlanResponseDto { Code = "FEATURE_NOT_IN_PLAN", Feature = ex.Feature.ToString() });

    /// <summary>
    /// SubscriptionExpiredException's counterpart: same 403, distinct Code so callers can tell a
    /// never-purchased feature from one lost to expiry.
    /// </summary>
    public static ObjectResult SubscriptionExpired(HttpContext http, SubscriptionExpiredException ex) =>
        ApiProblem.Result(http, StatusCodes.Status403Forbidden, ex.Message,
            new FeatureNotInPlanResponseDto { Code = "SUBSCRIPTION_EXPIRED", Feature = ex.Feature.ToString() });
}
