/*
 * Wraps API output in a JSON envelope of code, message and optional result, and turns failures
 * into Problem Details bodies. Create builds the ProblemDetails from the status, its reason phrase
 * and the request path, then copies code, message and trace id into top-level extensions, adding
 * result and errors only when they are present. Result hands that object to MVC as an
 * ObjectResult, while WriteAsync writes it straight to the response for code that has no action
 * result to return. Both set the HTTP status and the problem+json content type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;

namespace ElsaNix.Web.API.Structure
{
    // The API's response envelope: a code, a message and an optional result.
    public class ApiResponse<T>
    {
        public int Code { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Result is omitted from the JSON when it holds its type's default, such as null for a
        /// reference type or 0 for an int.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public T Result { get; set; }
    }

    // Failures leave the API as Problem Details, served with the
    // application/problem+json media type.
    //
    // code, message, result, errors and traceId are top-level extensions.
    public static class ApiProblem
    {
        public const string ContentType = "application/problem+json";

        public static ProblemDetails Create(
            HttpContext http,
            int status,
            string message,
            object result = null,
            IDictionary<string, string[]> errors = null)
        {
            // Title falls back to "Error" when ReasonPhrases has no phrase for the status and
            // returns an empty string.
            var problem = new ProblemDetails
            {
                Type = $"https://httpstatuses.io/{status}",
                Title = ReasonPhrases.GetReasonPhrase(status) is { Length: > 0 } phrase ? phrase : "Error",
                Status = status,
                Detail = message,
                Instance = http.Request.Path.HasValue ? http.Request.Path.Value : null,
            };

            problem.Extensions["code"] = status;
            problem.Extensions["message"] = message;
            problem.Extensions["traceId"] = TraceId(http);
            if (result != null)
            {
                problem.Extensions["result"] = result;
            }
            // An empty errors dictionary is treated like null, so the body then has no errors key
            // at all.
            if (errors is { Count: > 0 })
            {
                problem.Extensions["errors"] = errors;
            }

            return problem;
        }

        public static ObjectResult Result(
            HttpContext http,
            int status,
            string message,
            object result = null,
            IDictionary<string, string[]> errors = null)
        {
            return new ObjectResult(Create(http, status, message, result, errors))
            {
                StatusCode = status,
                ContentTypes = { ContentType }
            };
        }

        public static Task WriteAsync(
            HttpContext http,
            int status,
            string message,
            object result = null,
            CancellationToken ct = default)
        {
            // The status is set before the body is written, because once writing starts the
            // headers are sent and can no longer change.
            http.Response.StatusCode = status;
            return http.Response.WriteAsJsonAsync(Create(http, status, message, result), options: null, ContentType, ct);
        }

        /// <summary>
        /// Uses the correlation id when the accessor service and its context are both available,
        /// otherwise the request's TraceIdentifier.
        /// </summary>
        public static string TraceId(HttpContext http) =>
            http.RequestServices?.GetService<CorrelationId.Abstractions.ICorrelationContextAccessor>()
                ?.CorrelationContext?.CorrelationId ?? http.TraceIdentifier;
    }
}
