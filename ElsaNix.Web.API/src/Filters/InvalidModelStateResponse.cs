/*
 * Turns model-binding and validation failures into a single 400 problem response with Persian
 * messages. FromModelState keeps each ModelState entry that has errors and keys it by a
 * camel-cased field path. It replaces blank messages with a fixed text, logs the set as a warning,
 * and passes it to Create. Create takes the first message as the headline and hands off to
 * ApiProblem. UsePersianMessages sets the binding message provider's texts, which become the
 * ModelState messages when binding fails.
 */
using ElsaNix.Web.API.Structure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ElsaNix.Web.API.Filters
{
    /// <summary>
    /// پیام‌های اعتبارسنجی فارسی و پاسخ یکسان برای ورودی نامعتبر.
    /// </summary>
    public static class InvalidModelStateResponse
    {
        /// <summary>پیام کلی برای خطاهای اعتبارسنجی درخواست (خطای فرم).</summary>
        public const string DefaultMessage = "اطلاعات ارسالی نامعتبر است";

        /// <summary>پیام خطای فیلد وقتی مقدار ارسالی نامعتبر است یا پیامی ندارد.</summary>
        public const string InvalidValueMessage = "مقدار ارسالی نامعتبر است";

        public static IActionResult FromModelState(ActionContext context)
        {
            // Entries without errors are dropped, and repeated messages under one key collapse
            // through Distinct. If two ModelState keys camel-case to the same path, ToDictionary
            // throws ArgumentException.
            var errors = context.ModelState
                .Where(e => e.Value?.Errors is { Count: > 0 })
                .ToDictionary(
                    e => CamelCasePath(e.Key),
                    e => e.Value!.Errors.Select(err => string.IsNullOrWhiteSpace(err.ErrorMessage) ? InvalidValueMessage : err.ErrorMessage).Distinct().ToArray());

            Log.ForContext("UserName", context.HttpContext.Items["UserName"]?.ToString())
               .ForContext("IP", context.HttpContext.Items["IP"]?.ToString())
               .ForContext("MessageType", "Error")
               .Warning("⚠️ Invalid input in {Action}: {@Errors}", context.ActionDescriptor.DisplayName, errors);

            return Create(context.HttpContext, errors);
        }

        public static ObjectResult Create(Microsoft.AspNetCore.Http.HttpContext http, IDictionary<string, string[]> errors)
        {
            // This takes the first message across all keys, in the dictionary's enumeration order.
            // When the dictionary holds no messages, DefaultMessage is used instead.
            var first = errors.Values.SelectMany(m => m).FirstOrDefault() ?? DefaultMessage;
            return ApiProblem.Result(http, StatusCodes.Status400BadRequest, first, null, errors);
        }

        /// <summary>
        /// هر بخش از کلید با <see cref="JsonNamingPolicy.CamelCase"/> تبدیل می‌شود تا
        /// <c>$.items[0].quantity</c> به‌صورت <c>items[0].quantity</c> برگردد.
        /// پیشوند <c>$.</c> حذف می‌شود؛ تنها ریشه‌ی کل سند به رشته‌ی خالی تبدیل می‌شود.
        /// </summary>
        public static string CamelCasePath(string path)
        {
            // Example: "$.Items[0].Quantity" loses its "$." to become "Items[0].Quantity". That
            // splits into "Items[0]" and "Quantity", which convert to "items[0]" and "quantity"
            // and join back as "items[0].quantity". A key with no prefix, such as "Name", simply
            // becomes "name".
            if (path.StartsWith("$.", StringComparison.Ordinal))
            {
                path = path[2..];
            }
            else if (path == "$")
            {
                return string.Empty;
            }

            return string.Join('.', path.Split('.').Select(segment => JsonNamingPolicy.CamelCase.ConvertName(segment)));
        }

        /// <summary>
        /// پیام‌های پیش‌فرض اتصال مدل را فارسی می‌کند.
        /// </summary>
        public static void UsePersianMessages(DefaultModelBindingMessageProvider provider)
        {
            provider.SetMissingRequestBodyRequiredValueAccessor(() => "بدنه‌ی درخواست خالی است");
            provider.SetMissingBindRequiredValueAccessor(name => $"مقدار «{name}» ارسال نشده است");
            provider.SetMissingKeyOrValueAccessor(() => "مقدار ارسال نشده است");
            provider.SetValueMustNotBeNullAccessor(_ => InvalidValueMessage);
            provider.SetAttemptedValueIsInvalidAccessor((_, _) => InvalidValueMessage);
            provider.SetNonPropertyAttemptedValueIsInvalidAccessor(_ => InvalidValueMessage);
            provider.SetUnknownValueIsInvalidAccessor(_ => InvalidValueMessage);
            provider.SetNonPropertyUnknownValueIsInvalidAccessor(() => InvalidValueMessage);
            provider.SetValueIsInvalidAccessor(_ => InvalidValueMessage);
            provider.SetValueMustBeANumberAccessor(_ => "مقدار باید عدد باشد");
            provider.SetNonPropertyValueMustBeANumberAccessor(() => "مقدار باید عدد باشد");
        }
    }
}
