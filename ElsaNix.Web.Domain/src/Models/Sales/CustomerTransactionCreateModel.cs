using ElsaNix.Web.Domain.Entities.Sales;

namespace ElsaNix.Web.Domain.Models.Sales;

//تسویه حساب/دریافت از مشتری — بدون فاکتور، رسید روی حساب او
public class CustomerTransactionCreateModel
{
    /// <summary>
    /// Amount's sign and range are not limited by this type.
    /// </summary>
    public PaymentMethod Method { get; set; }

    public decimal Amount { get; set; }

    public string? Reference { get; set; }

    public string? BankName { get; set; }

    /// <summary>
    /// Reference, BankName and DueDate are all optional here, whatever the method.
    /// </summary>
    public DateTime? DueDate { get; set; }

    public string? Note { get; set; }
}
