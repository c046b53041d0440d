/*
 * Cheque states, numbered 1 to 3. default(ChequeStatus) is 0, which matches none of them.
 */
namespace ElsaNix.Web.Domain.Entities.Sales;

public enum ChequeStatus
{
    Pending = 1,
    Cleared = 2,
    Bounced = 3
}
