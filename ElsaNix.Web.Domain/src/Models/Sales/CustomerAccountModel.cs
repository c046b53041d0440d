/*
 * Pairs a customer's id, name, mobile and balance with the ledger lines, a list that starts empty
 * rather than null.
 */
using ElsaNix.Web.Domain.Entities.Sales;

namespace ElsaNix.Web.Domain.Models.Sales;

//حساب کامل مشتری: مشخصات بالا + کارتکس
public class CustomerAccountModel
{
    public int CustomerId { get; set; }

    public string FullName { get; set; } = "";

    public string? Mobile { get; set; }

    public decimal Balance { get; set; }

    public List<CustomerAccountEntryModel> Entries { get; set; } = new();
}
