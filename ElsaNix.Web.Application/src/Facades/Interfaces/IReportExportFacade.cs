/*
 * Declares one asynchronous call that turns a report export request into a byte array.
 */
using ElsaNix.Web.Application.Dtos.Reports;

namespace ElsaNix.Web.Application.Facades.Interfaces;

/// <summary>
/// خروجی Excel گزارش.
/// </summary>
public interface IReportExportFacade
{
    Task<byte[]> ExportAsync(ReportExportRequestDto dto, CancellationToken ct = default);
}
