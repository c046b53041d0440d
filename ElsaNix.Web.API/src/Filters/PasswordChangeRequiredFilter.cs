/*
 * An authorization filter that reads one claim, so users who do not carry it pass at once. Flagged
 * users are refused with a 403 coded PASSWORD_CHANGE_REQUIRED. Exemptions are read from endpoint
 * metadata.
 */
using ElsaNix.Web.API.Structure;
using ElsaNix.Web.Common.Public;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;

namespace ElsaNix.Web.API.Filters;

/// <summary>
/// Rejects any request whose token carries "pwd_change_required"=true unless the endpoint
/// opts in with AllowWhenPasswordChangeRequiredAttribute or allows anonymous access.
/// </summary>
public class PasswordChangeRequiredFilter : IAuthorizationFilter
{
    public void OnAuthorization(AuthorizationFilterContext context)
    {
        // HasClaim compares the value ordinally, so a claim value of "True" does not trigger the
        // block.
        if (context.HttpContext.User.HasClaim("pwd_change_required", "true") == false) return;

        var allowWhenChangeRequired = context.ActionDescriptor.EndpointMetadata
            .OfType<AllowWhenPasswordChangeRequiredAttribute>().Any();
        var allowAnonymous = context.ActionDescriptor.EndpointMetadata
            .OfType<IAllowAnonymous>().Any();
        if (allowWhenChangeRequired || allowAnonymous) return;

        // Setting Result short-circuits the pipeline, so the action never runs.
        context.Result = ApiProblem.Result(context.HttpContext, StatusCodes.Status403Forbidden,
            PublicMethods.GetAuthMessage(StatusCodes.Status403Forbidden), "PASSWORD_CHANGE_REQUIRED");
    }
}
