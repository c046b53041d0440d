namespace ElsaNix.Web.Domain.Models.Security;

/// <summary>
/// The names are compared as exact strings. Staff lists every role except Admin, so a new staff
/// role must be added there too.
/// </summary>
public static class RoleNames
{
    public const string Admin = "Admin";
    public const string Manager = "Manager";
    public const string Cashier = "Cashier";
    public const string Storekeeper = "Storekeeper";
    public const string Accountant = "Accountant";

    //متصدی ثبت و بستن سفارش آنلاین
    public const string OnlineOrderManager = "OnlineOrderManager";

    //همهٔ نقش‌های کارکنان به‌جز ادمین
    public static readonly string[] Staff =
    {
        Manager, Cashier, Storekeeper, Accountant, OnlineOrderManager,
    };
}
