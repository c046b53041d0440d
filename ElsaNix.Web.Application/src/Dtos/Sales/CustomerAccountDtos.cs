/*
 * Shapes customer account data. One class is a request to post a transaction with an amount, an
 * integer method code and optional reference, bank, due date and note. Another is a per-customer
 * balance summary. The full account view repeats the customer fields and adds a list of entries,
 * each carrying a date, document number, debit and credit columns and a running balance.
 */
namespace ElsaNix.Web.Application.Dtos.Sales;

/// <summary>درخواست ثبت تراکنش در حساب مشتری.</summary>
public class CustomerTransactionRequestDto
{
    /// <summary>
    /// The method is a bare integer code, and no meaning is attached to its values in these
    /// classes.
    /// </summary>
    public int Method { get; set; }
    public decimal Amount { get; set; }

    public string? Reference { get; set; }
    public string? BankName { get; set; }
    public DateTime? DueDate { get; set; }
    public string? Note { get; set; }
}

public class CustomerBalanceDto
{
    public int CustomerId { get; set; }
    public string FullName { get; set; } = "";
    public string? Mobile { get; set; }

    /// <summary>مانده حساب مشتری.</summary>
    public decimal Balance { get; set; }
}

public class CustomerAccountDto
{
    public int CustomerId { get; set; }
    public string FullName { get; set; } = "";
    public string? Mobile { get; set; }
    public decimal Balance { get; set; }

    /// <summary>گردش حساب.</summary>
    public List<CustomerAccountEntryDto> Entries { get; set; } = new();
}

public class CustomerAccountEntryDto
{
    public DateTime Date { get; set; }
    public int Type { get; set; }

    /// <summary>شماره سند.</summary>
    public string DocumentNo { get; set; } = "";
    /// <summary>
    /// An entry may point to an invoice, a transaction or neither, so both ids are nullable.
    /// </summary>
    public int? InvoiceId { get; set; }
    public int? TransactionId { get; set; }

    public int? Method { get; set; }
    public string? Reference { get; set; }
    public string? Note { get; set; }

    /// <summary>بدهکار.</summary>
    public decimal Debit { get; set; }

    /// <summary>بستانکار.</summary>
    public decimal Credit { get; set; }

    /// <summary>مانده حساب پس از همین سطر.</summary>
    public decimal Balance { get; set; }
}
