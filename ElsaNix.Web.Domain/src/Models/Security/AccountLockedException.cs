/*
 * An exception for a locked account that carries a fixed message and the UTC time at which the
 * lockout ends.
 */
namespace ElsaNix.Web.Domain.Models.Security;

public class AccountLockedException : Exception
{
    public AccountLockedException(DateTime lockoutEndUtc)
        : base("حساب کاربری به دلیل تلاش‌های ناموفق متعدد موقتاً قفل شده است")
    {
        LockoutEndUtc = lockoutEndUtc;
    }

    public DateTime LockoutEndUtc { get; }
}
