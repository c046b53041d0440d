/*
 * Turns a caller-supplied report description into spreadsheet bytes. The title, columns, rows and
 * summary are validated against fixed caps, and every text and number cell is cleaned before
 * ExcelSheet.WriteReport lays out the file. An audit entry with the row count is written only
 * after the file has been built. Any validation failure throws DomainValidationException and
 * nothing is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ElsaNix.Web.Application.Dtos.Reports;
using ElsaNix.Web.Application.Excel;
using ElsaNix.Web.Application.Facades.Interfaces;
using ElsaNix.Web.Domain.Exceptions;
using ElsaNix.Web.Domain.Services.Interfaces;

namespace ElsaNix.Web.Application.Facades
{
    public class ReportExportFacade : IReportExportFacade
    {
        /// <summary>
        /// Column kinds are matched case-insensitively, so "Money" and "MONEY" both map to
        /// ExcelKind.Money.
        /// </summary>
        private static readonly Dictionary<string, ExcelKind> Kinds = new(StringComparer.OrdinalIgnoreCase)
        {
            ["text"] = ExcelKind.Text,
            ["money"] = ExcelKind.Money,
            ["int"] = ExcelKind.Integer,
            ["number"] = ExcelKind.Number,
        };

        public const int MaxRows = 10_000;
        public const int MaxColumns = 30;
        public const int MaxSummary = 30;
        public const int MaxText = 500;

        private readonly IDataTransferService _audit;

        public ReportExportFacade(IDataTransferService audit)
        {
            _audit = audit;
        }

        public async Task<byte[]> ExportAsync(ReportExportRequestDto dto, CancellationToken ct = default)
        {
            // The title is trimmed and capped at 200 characters before the emptiness check, so a
            // title made only of whitespace is rejected.
            var title = Text(dto.Title, 200);
            if (title.Length == 0)
                throw new DomainValidationException("عنوان گزارش الزامی است");
            // A report must have at least one column; an empty column list is rejected just like
            // an oversized one.
            if (dto.Columns.Count > MaxColumns || dto.Columns.Count == 0)
                throw new DomainValidationException($"گزارش باید ۱ تا {MaxColumns} ستون داشته باشد");
            if (dto.Rows.Count > MaxRows)
                throw new DomainValidationException($"گزارش حداکثر {MaxRows:N0} ردیف دارد");
            if (dto.Summary.Count > MaxSummary)
                throw new DomainValidationException("خلاصه‌ی گزارش بیش از حد طولانی است");

            var columns = dto.Columns.Select(c =>
            {
                var header = Text(c.Header, 100);
                // A null Kind becomes "", which has no entry in Kinds, so a missing kind is
                // rejected.
                if (!Kinds.TryGetValue(c.Kind ?? "", out var kind))
                    throw new DomainValidationException("نوع ستون نامعتبر است");
                return (header, kind);
            }).ToList();

            // A row may have fewer cells than there are columns but not more. With 3 columns, a
            // 2-cell row passes and a 4-cell row throws.
            var rows = dto.Rows.Select(row =>
            {
                if (row.Count > columns.Count)
                    throw new DomainValidationException("ردیف بیشتر از ستون‌ها خانه دارد");
                // The outer ToList forces every cell through Cell here, so bad cells throw before
                // any spreadsheet work starts.
                return (IReadOnlyList<object?>)row.Select(Cell).ToList();
            }).ToList();

            // The first argument is a fixed sheet name. A null subtitle stays null; otherwise it
            // is cleaned and capped at 300 characters.
            var file = ExcelSheet.WriteReport(
                "گزارش",
                title,
                dto.Subtitle is null ? null : Text(dto.Subtitle, 300),
                dto.Summary.Select(s => (Text(s.Label, 100), Text(s.Value, 200))).ToList(),
                columns,
                rows);

            await _audit.LogExportAsync("Report", rows.Count, ct);
            return file;
        }

        /// <summary>
        /// Numbers must fit in a decimal, so a value such as 1e300 throws. Booleans, arrays and
        /// objects are rejected outright.
        /// </summary>
        private static object? Cell(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Number => e.TryGetDecimal(out var d)
                ? d
                : throw new DomainValidationException("عدد نامعتبر در گزارش"),
            JsonValueKind.String => Text(e.GetString(), MaxText),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => throw new DomainValidationException("خانه‌ی گزارش فقط متن یا عدد است"),
        };

        // Text fields come from the upload — give them a size cap and neutralise
        // formula-looking strings before they land in a spreadsheet.
        private static string Text(string? s, int max)
        {
            // Trimming comes first so that leading spaces cannot hide a formula sign from the
            // check below.
            var result = (s ?? "").Trim();
            if (result.Length > max) result = result[..max];
            // For example, "=SUM(A1)" becomes " =SUM(A1)". Because the cap is applied before the
            // space is added, the result can be one character longer than max.
            return result.Length > 0 && "=+-@".Contains(result[0]) ? " " + result : result;
        }
    }
}
