/*
 * Describes one cheque as a flat record that carries names beside the ids of the linked supplier
 * or customer and purchase or invoice, with its amount, bank, due date, status and the times
 * involved.
 */
using ElsaNix.Web.Domain.Entities.Sales;

namespace ElsaNix.Web.Domain.Models.Sales;

public class ChequeModel
{
    public ChequeSource Source { get; set; }

    public int Id { get; set; }

    public int? SupplierId { get; set; }

    public string? SupplierName { get; set; }

    public int? PurchaseId { get; set; }

    public int? CustomerId { get; set; }

    public string? CustomerName { get; set; }

    public bool HasAccount { get; set; }

    public int? InvoiceId { get; set; }

    public int BranchId { get; set; }

    /// <summary>
    /// A newly created model is marked Received unless the caller sets another direction.
    /// </summary>
    public ChequeDirection Direction { get; set; } = ChequeDirection.Received;

    public string DocumentNo { get; set; } = "";

    public decimal Amount { get; set; }

    public string? Reference { get; set; }

    public string? BankName { get; set; }

    public DateTime? DueDate { get; set; }

    public ChequeStatus Status { get; set; }

    public DateTime? StatusAt { get; set; }

    public DateTime ReceivedAt { get; set; }
}
