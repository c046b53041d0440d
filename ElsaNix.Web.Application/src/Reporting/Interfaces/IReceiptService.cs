/*
 * Declares an asynchronous rendering of an invoice DTO into receipt bytes.
 */
using ElsaNix.Web.Application.Dtos.Sales;

namespace ElsaNix.Web.Application.Reporting.Interfaces;

public interface IReceiptService
{
    Task<byte[]> GenerateAsync(InvoiceResponseDto invoice, CancellationToken ct);
}
