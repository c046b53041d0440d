/*
 * Lower-case payment status strings. As consts, their values are compiled into every caller.
 */
namespace ElsaNix.Web.Domain.Payments;

public static class PaymentStatus
{
    public const string Pending   = "pending";
    public const string Paid      = "paid";
    public const string Cancelled = "cancelled";
    public const string Failed    = "failed";
}
