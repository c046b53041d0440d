namespace ElsaNix.Web.Domain.Models.Report;

/// <summary>
/// Sales over the half-open UTC range From..To. Returns made in the range are subtracted in
/// TotalNet; TotalTax and TotalDuty are net of the returned tax and duty.
/// </summary>
public class SalesSummaryModel
{
    public DateTime From { get; set; }
    public DateTime To { get; set; }

    public int TotalInvoices { get; set; }
    public int TotalItemsQty { get; set; }
    public decimal TotalGross { get; set; }
    public decimal TotalReturns { get; set; }
    public int TotalReturnedQty { get; set; }
    public decimal TotalDiscount { get; set; }
    public decimal TotalTax { get; set; }
    public decimal TotalDuty { get; set; }
    public decimal TotalNet { get; set; }

    /// <summary>Invoice payments received and sale returns refunded, per payment method.</summary>
    public List<PaymentMethodTotalModel> PaymentTotals { get; set; } = new();

    /// <summary>Customer account receipts and payouts, per payment method.</summary>
    public List<AccountMethodTotalModel> AccountTotals { get; set; } = new();

    /// <summary>Customer account receipts and payouts for every payment method, zeros included.</summary>
    public List<PaymentMethodTotalModel> CustomerTransactionsTotals { get; set; } = new();
}

/// <summary>Method is the PaymentMethod value; Net = Received − Refunded.</summary>
public class PaymentMethodTotalModel
{
    public int Method { get; set; }
    public decimal Received { get; set; }
    public decimal Refunded { get; set; }
    public decimal Net { get; set; }
}

/// <summary>Method is the PaymentMethod value; Net = Received − Paid.</summary>
public class AccountMethodTotalModel
{
    public int Method { get; set; }
    public decimal Received { get; set; }
    public decimal Paid { get; set; }
    public decimal Net { get; set; }
}
