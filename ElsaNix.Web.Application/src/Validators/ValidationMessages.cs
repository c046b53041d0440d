/*
 * Central store of Persian validation texts and numeric limits. The methods insert a field name,
 * or a maximum, into a fixed sentence. The constants give field length caps and numeric bounds,
 * which the validators and the barcode label service read directly.
 */
namespace ElsaNix.Web.Application.Validators;

/// <summary>
/// متن‌های فارسی یکتای خطاهای اعتبارسنجی + سقف‌های فیلدها + حدود پرداخت.
/// مطابق مشخصات: الزامی / حداکثر طول / منفی نباشد / مثبت باشد / نامعتبر.
/// </summary>
internal static class ValidationMessages
{
    // --- متن‌های پایه ---
    public static string Required(string field) => $"{field} الزامی است";
    /// <summary>
    /// The limit is inserted as a number, so MaxLength with RoleMax yields the role label followed
    /// by a sentence containing 50.
    /// </summary>
    public static string MaxLength(string field, int max) => $"{field} حداکثر {max} کاراکتر است";
    public static string NotNegative(string field) => $"{field} نمی‌تواند منفی باشد";
    public static string Positive(string field) => $"{field} باید بیشتر از صفر باشد";
    public static string Invalid(string field) => $"{field} نامعتبر است";
    public static string Percent(string field) => $"{field} باید بین ۰ تا ۱۰۰ درصد باشد";
    public static string TooManyItems(int max) => $"حداکثر {max} قلم در هر درخواست مجاز است";
    public static string TooManyPayments(int max) => $"حداکثر {max} پرداخت روی یک فاکتور ثبت می‌شود";

    public const string NoItems = "حداقل یک قلم کالا لازم است";

    // --- سقف‌ها ---
    public const int NameMax = 150;
    public const int BarcodeMax = 50;
    public const int DescriptionMax = 500;
    public const int CustomerNameMax = 200;
    public const int PhoneMax = 20;
    public const int AddressMax = 1000;
    public const int BranchAddressMax = 500;
    public const int UserNameMax = 100;
    public const int PasswordMax = 128;
    public const int RefreshTokenMax = 200;
    public const int RoleMax = 50;
    /// <summary>
    /// Also caps the number of labels in one barcode PDF request: ids times copies may not exceed
    /// it.
    /// </summary>
    public const int MaxItems = 500;
    public const int ReturnReasonMax = 200;
    public const int PaymentReferenceMax = 50;
    public const int BankNameMax = 100;
    public const int MaxPayments = 10;
    public const int AccountNoteMax = 200;
    public const int SupplierNameMax = 200;
    public const int SupplierInvoiceNoMax = 50;

    // --- حدود عددی ---
    public const int MaxQty = 1_000_000;          // سقف تعداد هر قلم
    /// <summary>
    /// A decimal literal, so amount comparisons avoid floating-point rounding.
    /// </summary>
    public const decimal MaxAmount = 1_000_000_000_000m; // سقف مبالغ پولی

    // --- متن‌های ثابت دامنه ---
    public const string RefundMethodInvalid = "روش بازپرداخت نامعتبر است (نقد، کارت یا نسیه)";
}
