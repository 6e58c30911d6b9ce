/*
 * Turns CSV text into Gstr2bEntryDto rows, the list type that ReconcileGstr2bAsync sends to the
 * server as portal entries.
 */
using BranoRel.Application.Features.Reports.Dtos;

namespace ElraTro.Desktop.Client.Services;

public static class GstJsonExportHelper
{
    public static List<Gstr2bEntryDto> ParseGstr2bCsv(string csvContent)
    {
        var entries = new List<Gstr2bEntryDto>();
        // Null, empty or whitespace input gives an empty list, never null.
        if (string.IsNullOrWhiteSpace(csvContent)) return entries;

        // Splitting on both '\r' and '\n' with RemoveEmptyEntries handles CRLF and LF endings
        // alike and drops blank lines.
        var lines = csvContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        bool isFirstLine = true;

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            var parts = line.Split(',');
            // Only the first non-blank line is checked as a header. It is skipped only when its
            // first cell is SupplierGstin or GSTIN, ignoring case; otherwise it is parsed as data.
            if (isFirstLine)
            {
                isFirstLine = false;
                if (parts[0].Trim().Equals("SupplierGstin", StringComparison.OrdinalIgnoreCase) ||
                    parts[0].Trim().Equals("GSTIN", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
            }

            // Rows with fewer than five cells are dropped without notice. Cells six to eight may
            // be missing, and then IGST, CGST and SGST stay 0.
            if (parts.Length >= 5)
            {
                string supplierGstin = parts[0].Trim();
                string supplierInvoiceNo = parts.Length > 1 ? parts[1].Trim() : string.Empty;
                string invoiceNo = parts.Length > 2 ? parts[2].Trim() : string.Empty;
                DateOnly invoiceDate;
                // Dates and amounts are parsed with the current culture. A date that fails to
                // parse stays at its default and is replaced by today below. An amount that fails
                // to parse stays 0.
                DateOnly.TryParse(parts.Length > 3 ? parts[3].Trim() : "", out invoiceDate);
                
                decimal taxableValue;
                decimal.TryParse(parts.Length > 4 ? parts[4].Trim() : "0", out taxableValue);
                decimal igst;
                decimal.TryParse(parts.Length > 5 ? parts[5].Trim() : "0", out igst);
                decimal cgst;
                decimal.TryParse(parts.Length > 6 ? parts[6].Trim() : "0", out cgst);
                decimal sgst;
                decimal.TryParse(parts.Length > 7 ? parts[7].Trim() : "0", out sgst);
                
                entries.Add(new Gstr2bEntryDto(
                    supplierGstin,
                    supplierInvoiceNo,
                    invoiceNo,
                    invoiceDate == default ? DateOnly.FromDateTime(DateTime.Today) : invoiceDate,
                    taxableValue,
                    igst,
                    cgst,
                    sgst
                ));
            }
        }

        return entries;
    }
}
