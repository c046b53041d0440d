/*
 * Gives one customer's id, name, mobile and balance, without any ledger lines.
 */
using ElsaNix.Web.Domain.Entities.Sales;

namespace ElsaNix.Web.Domain.Models.Sales;

public class CustomerBalanceModel
{
    public int CustomerId { get; set; }

    public string FullName { get; set; } = "";

    public string? Mobile { get; set; }

    public decimal Balance { get; set; }
}
