/*
 * Validates each action argument with the FluentValidation validator registered for its runtime
 * type. Every failure is merged into one map from camel-cased property path to messages. Only an
 * empty map lets the action run; otherwise an invalid-model response replaces it.
 */
using FluentValidation;
using ElsaNix.Web.API.Structure;
using Microsoft.AspNetCore.Mvc.Filters;
using Serilog;

namespace ElsaNix.Web.API.Filters;

/// <summary>
/// Runs every action argument against its registered IValidator&lt;T&gt; before the action
/// itself and rejects the request with the collected errors if any rule fails.
/// </summary>
public class RequestValidationFilter : IAsyncActionFilter
{
    private readonly IServiceProvider _services;

    public RequestValidationFilter(IServiceProvider services)
    {
        _services = services;
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var errors = new Dictionary<string, List<string>>();

        foreach (var argument in context.ActionArguments.Values)
        {
            // A null argument, such as an absent optional body, has no runtime type to find a
            // validator for.
            if (argument is null)
            {
                continue;
            }

            // The runtime type is used, so a derived argument type needs its own registered
            // validator; the base type's validator is not found.
            var validatorType = typeof(IValidator<>).MakeGenericType(argument.GetType());
            // Arguments with no registered validator pass unchecked.
            if (_services.GetService(validatorType) is not IValidator validator)
            {
                continue;
            }

            // Validation is cancelled if the client aborts the request.
            var result = await validator.ValidateAsync(new ValidationContext<object>(argument),
                context.HttpContext.RequestAborted);
            foreach (var failure in result.Errors)
            {
                // Failures from different arguments that map to the same key share one message
                // list.
                var key = InvalidModelStateResponse.CamelCasePath(failure.PropertyName);
                if (errors.TryGetValue(key, out var messages) == false)
                {
                    errors[key] = messages = [];
                }

                messages.Add(failure.ErrorMessage);
            }
        }

        if (errors.Count == 0)
        {
            // The action runs only when no argument produced a failure.
            await next();
            return;
        }

        var ret = errors.ToDictionary(e => e.Key, e => e.Value.ToArray());

        Log.ForContext("UserName", context.HttpContext.Items["UserName"]?.ToString())
            .ForContext("IP", context.HttpContext.Items["IP"]?.ToString())
            .ForContext("MessageType", "Error")
            .Warning("⚠️ Invalid input in {Action}: {@Errors}", context.ActionDescriptor.DisplayName, ret);

        context.Result = InvalidModelStateResponse.Create(context.HttpContext, ret);
    }
}
