/*
 * Builds the status codes and Persian texts used in the API's response envelope. Every per-subject
 * getter passes its subject noun to Of, which maps 200 to a success text, 404 to a not-found text
 * and every other code to a failure text. GetAuthMessage keeps its own wording for 200, 401 and
 * 403, and anything else falls to FailedMessage.
 */
using System.Collections;
using Microsoft.AspNetCore.Http;

namespace ElsaNix.Web.Common.Public
{
    // Codes and Persian messages of the API's response envelope (ApiResponse). The per-subject
    // methods take the HTTP status the message is for.
    public static class PublicMethods
    {
        public const string SuccessMessage = "عملیات با موفقیت انجام شد";
        public const string NoDataMessage = "اطلاعاتی یافت نشد";
        public const string FailedMessage = "عملیات انجام نشد";

        public static int GetResponseCode200() => StatusCodes.Status200OK;

        public static int GetResponseCode404() => StatusCodes.Status404NotFound;

        /// <summary>
        /// The no-data text for null or an empty collection; the success text otherwise.
        /// </summary>
        public static string GetResponseMessage(object? data) =>
            data is null or ICollection { Count: 0 } ? NoDataMessage : SuccessMessage;

        public static T GetSafeResult<T>(T result) => result;

        public static string GetAuthMessage(int code) => code switch
        {
            StatusCodes.Status200OK => "ورود با موفقیت انجام شد",
            StatusCodes.Status401Unauthorized => "ابتدا وارد حساب کاربری شوید",
            StatusCodes.Status403Forbidden => "برای ادامه، ابتدا رمز عبور خود را تغییر دهید",
            _ => FailedMessage
        };

        public static string GetChangePasswordMessage(int code) => Of(code, "رمز عبور");

        public static string GetUserMessage(int code) => Of(code, "کاربر");

        public static string GetRoleMessage(int code) => Of(code, "نقش کاربر");

        public static string GetProductMessage(int code) => Of(code, "کالا");

        public static string GetCategoryMessage(int code) => Of(code, "دسته\u200Cبندی");

        public static string GetInvoiceMessage(int code) => Of(code, "فاکتور");

        public static string GetCustomerMessage(int code) => Of(code, "مشتری");

        public static string GetInventoryMessage(int code) => Of(code, "موجودی");

        public static string GetReportMessage(int code) => Of(code, "گزارش");

        /// <summary>
        /// Example: Of(404, subject) yields the subject followed by the not-found words. A 400 and
        /// a 500 both reach the default arm and yield "subject: " followed by FailedMessage.
        /// </summary>
        private static string Of(int code, string subject) => code switch
        {
            StatusCodes.Status200OK => $"{subject}: {SuccessMessage}",
            StatusCodes.Status404NotFound => $"{subject} یافت نشد",
            _ => $"{subject}: {FailedMessage}"
        };
    }
}
