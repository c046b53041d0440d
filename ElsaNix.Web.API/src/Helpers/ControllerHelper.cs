/*
 * Builds a single-error 400 ProblemDetails. Its "Errors" extension maps the given property to a
 * one-element message list, the same shape as a validation error.
 */
using Microsoft.AspNetCore.Mvc;

namespace ElsaNix.Web.API.Helpers;

internal static class ControllerHelper
{
    /// <summary>
    /// Builds an RFC 7807 ProblemDetails for a 400 response.
    /// </summary>
    public static ProblemDetails CreateProblemDetails(string property, string errorMessage)
    {
        var errors = new Dictionary<string, List<string>>();
        errors.Add(property, [errorMessage]);

        var extensions = new KeyValuePair<string, object?>("Errors", errors);

        return new ProblemDetails
        {
            Extensions = { extensions },
            Title = "An error occurred.",
            Status = StatusCodes.Status400BadRequest,
            Type = "https://datatracker.ietf.org/doc/html/rfc7231#section-6.5.1",
        };
    }
}
