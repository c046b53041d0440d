/*
 * Declares Excel export, template download and bulk import for products, customers and suppliers.
 * Only the product export and product import take a request scope, and only the product export
 * takes an optional branch id.
 */
using ElsaNix.Web.Application.Dtos.Import;
using ElsaNix.Web.Domain.Models.Common;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>خروجی اکسل + الگوی ورود + ورود گروهی (محصول/مشتری/تأمین‌کننده).</summary>
public interface IDataTransferFacade
{
    // Export
    Task<byte[]> ExportProductsAsync(RequestScopeModel scope, int? branchId, CancellationToken ct = default);
    Task<byte[]> ExportCustomersAsync(CancellationToken ct = default);
    Task<byte[]> ExportSuppliersAsync(CancellationToken ct = default);

    // Templates
    byte[] ProductTemplate();
    /// <summary>
    /// Templates are synchronous, take no arguments and return raw bytes.
    /// </summary>
    byte[] CustomerTemplate();
    byte[] SupplierTemplate();

    // Import
    Task<ImportResultDto> ImportProductsAsync(Stream file, bool commit, RequestScopeModel scope, CancellationToken ct = default);
    /// <summary>
    /// Every import takes the uploaded stream together with a commit flag.
    /// </summary>
    Task<ImportResultDto> ImportCustomersAsync(Stream file, bool commit, CancellationToken ct = default);
    Task<ImportResultDto> ImportSuppliersAsync(Stream file, bool commit, CancellationToken ct = default);
}
