/*
 * Turns a GSTR-1 portal payload into per-section CSV files in the offline tool's column layout,
 * packs them into a zip, and renders a GSTR-3B summary as a single CSV string. Gstr1Files flattens
 * each nested payload section into one row per item line. Helper methods rewrite dates, place of
 * supply, units and type codes into the tool's wording. Receiver names are looked up by GSTIN in
 * the separate source report, because the payload does not carry them. Csv and Cell assemble the
 * text, and Gstr1Zip writes each file as a zip entry. The only shared state is the read-only
 * invariant culture.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Shared.Constants;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Renders the GSTN offline-tool CSVs from the payload the GST portal e-filing itself
/// consumes, so the two paths cannot drift apart.
///
/// <para>Column layout and codes are the GST portal offline tool's. The offline tool
/// wants dates in dd-MMM-yyyy (1-Dec-2025) and POS as code-name (27-Maharashtra).</para>
///
/// <para>The e-commerce GSTIN columns are written empty.</para>
/// </summary>
public static class GstOfflineCsvExporter
{
    /// <summary>
    /// Every parse and format goes through the invariant culture, so the decimal point is always
    /// '.' and month abbreviations are English whatever the server's culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>'01-12-2025' to '1-Dec-2025' for the offline tool.</summary>
    public static string ToolDate(string portalDate) =>
        DateOnly.TryParseExact(portalDate, "dd-MM-yyyy", Inv, DateTimeStyles.None, out var d)
            ? d.ToString("dd-MMM-yyyy", Inv)
            : portalDate;

    /// <summary>'27' to '27-Maharashtra'.</summary>
    public static string ToolPos(string? code) =>
        string.IsNullOrWhiteSpace(code) ? string.Empty
        : GstStateCodes.TryGetStateName(code) is { } name ? $"{code}-{name}"
        : code;

    /// <summary>2dp, invariant culture: amounts travel as digits, never locale strings.</summary>
    private static string Num(decimal v) => v.ToString("0.00", Inv);

    /// <summary>Rates are printed without trailing zeros (0.25, not 0.2500).</summary>
    private static string Rate(decimal v) => v.ToString("0.##", Inv);

    /// <summary>
    /// RFC 4180. Everything except HSN codes, dates and the two code columns is
    /// free text a customer can put a comma in ("Air, bus and rail ticket service").
    /// </summary>
    private static string Cell(string? value)
    {
        // A null value becomes an empty cell rather than throwing, so nullable DTO fields can be
        // passed straight in.
        var s = value ?? string.Empty;
        // Only a comma, quote, CR or LF triggers quoting; inner quotes are doubled. For example,
        // 'Air, bus' becomes "Air, bus" in quotes, and 'a"b' becomes "a""b" in quotes, while plain
        // text passes through unchanged.
        return s.IndexOfAny([',', '"', '\r', '\n']) < 0
            ? s
            : "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Writes the header line and then one line per row, each ended with CRLF, including the last
    /// one. Every cell, headers included, is escaped through Cell, and the rows are enumerated
    /// exactly once.
    /// </summary>
    private static string Csv(
        IEnumerable<string> headers,
        IEnumerable<IEnumerable<string?>> rows)
    {
        // Built in memory because callers need the whole CSV as a string, either for a zip entry
        // or for direct return.
        var sb = new StringBuilder();
        sb.Append(string.Join(",", headers.Select(Cell))).Append("\r\n");
        foreach (var r in rows) sb.Append(string.Join(",", r.Select(Cell))).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>B2B invoice type code back to the tool's own name for it.</summary>
    private static string InvoiceTypeName(string invTyp) => invTyp switch
    {
        "SEWP" => "SEZ supplies with payment",
        "SEWOP" => "SEZ supplies without payment",
        "DE" => "Deemed Exp",
        _ => "Regular B2B",
    };

    /// <summary>
    /// Matches the unit code case-insensitively against the standard list and prints the list's own
    /// code plus the upper-cased name. A list entry with code NOS and name Numbers turns 'nos' into
    /// 'NOS-NUMBERS'. An unknown code is returned exactly as given.
    /// </summary>
    private static string UqcName(string uqc) =>
        GstUqcCodes.StandardList.FirstOrDefault(s =>
            string.Equals(s.Code, uqc, StringComparison.OrdinalIgnoreCase))
        is { } u ? $"{u.Code}-{u.Name.ToUpperInvariant()}" : uqc;

    /// <summary>
    /// Any supply-type code other than the three named ones, including an unexpected code, is
    /// labelled as intra-state to unregistered persons.
    /// </summary>
    private static string NilDescription(string splyTy) => splyTy switch
    {
        "INTRB2B" => "Inter-State supplies to registered persons",
        "INTRAB2B" => "Intra-State supplies to registered persons",
        "INTRB2C" => "Inter-State supplies to unregistered persons",
        _ => "Intra-State supplies to unregistered persons",
    };

    /// <returns>
    /// (member file name, file content) pairs. A section with no rows gets no file.
    /// </returns>
    public static IReadOnlyList<(string File, string Content)> Gstr1Files(
        Gstr1PortalPayloadDto p,
        Gstr1Dto source)
    {
        // GSTIN to registered name. The portal payload is keyed on GSTIN alone, but the
        // offline tool imports a receiver-name column too; empty when no document carried a name.
        var names = source.B2B
            .Select(b => new { b.PartyGstin, b.PartyName })
            .Concat(source.CDNR.Select(n => new { n.PartyGstin, n.PartyName }))
            .Concat(source.ExportsAndSez.Where(e => e.PartyGstin is not null)
                .Select(e => new { PartyGstin = e.PartyGstin, PartyName = (string?)null }))
            .Where(x => !string.IsNullOrWhiteSpace(x.PartyGstin))
            .GroupBy(x => x.PartyGstin!.Trim().ToUpperInvariant())
            .ToDictionary(
                g => g.Key,
                g => g.Select(x => x.PartyName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? string.Empty);
        // Files are added in a fixed section order, and the zip entries later follow that same
        // order.
        var files = new List<(string, string)>();

        // Produces one row per item line, so the invoice-level columns repeat on each item row of
        // the same invoice. The name lookup uses Ctin exactly as given against the trimmed,
        // upper-cased dictionary keys, so the name is filled only when Ctin is already in that
        // form. Otherwise the column is empty.
        if (p.B2b is { Count: > 0 })
            files.Add((
                "b2b,sez,de.csv",
                Csv(
                    ["GSTIN/UIN of Recipient", "Receiver Name", "Invoice Number", "Invoice date", "Invoice Value", "Place Of Supply", "Reverse Charge", "Applicable % of Tax Rate", "Invoice Type", "E-Commerce GSTIN", "Rate", "Taxable Value", "Cess Amount"],
                    p.B2b.SelectMany(g => g.Inv.SelectMany(inv => inv.Itms.Select(i => new string?[]
                    {
                        g.Ctin,
                        names.GetValueOrDefault(g.Ctin, string.Empty),
                        inv.Inum,
                        ToolDate(inv.Idt),
                        Num(inv.Val),
                        ToolPos(inv.Pos),
                        inv.Rchrg,
                        string.Empty,
                        InvoiceTypeName(inv.InvTyp),
                        string.Empty,
                        Rate(i.ItmDet.Rt),
                        Num(i.ItmDet.Txval),
                        Num(i.ItmDet.Csamt),
                    }))))));

        // Place of supply comes from the group, not the invoice, and unlike b2b there are no
        // recipient columns.
        if (p.B2cl is { Count: > 0 })
            files.Add((
                "b2cl.csv",
                Csv(
                    ["Invoice Number", "Invoice date", "Invoice Value", "Place Of Supply", "Applicable % of Tax Rate", "Rate", "Taxable Value", "Cess Amount", "E-Commerce GSTIN"],
                    p.B2cl.SelectMany(g => g.Inv.SelectMany(inv => inv.Itms.Select(i => new string?[]
                    {
                        inv.Inum,
                        ToolDate(inv.Idt),
                        Num(inv.Val),
                        ToolPos(g.Pos),
                        string.Empty,
                        Rate(i.ItmDet.Rt),
                        Num(i.ItmDet.Txval),
                        Num(i.ItmDet.Csamt),
                        string.Empty,
                    }))))));

        // B2CS lines are already flat, so each payload line maps to exactly one row with no item
        // expansion.
        if (p.B2cs is { Count: > 0 })
            files.Add((
                "b2cs.csv",
                Csv(
                    ["Type", "Place Of Supply", "Applicable % of Tax Rate", "Rate", "Taxable Value", "Cess Amount", "E-Commerce GSTIN"],
                    p.B2cs.Select(l => new string?[]
                    {
                        l.Typ,
                        ToolPos(l.Pos),
                        string.Empty,
                        Rate(l.Rt),
                        Num(l.Txval),
                        Num(l.Csamt),
                        string.Empty,
                    }))));

        // The Note Supply Type column reuses the B2B invoice-type names, so an unrecognised code
        // reads "Regular B2B". The note value repeats on every item row of a note.
        if (p.Cdnr is { Count: > 0 })
            files.Add((
                "cdnr.csv",
                Csv(
                    ["GSTIN/UIN of Recipient", "Receiver Name", "Note Number", "Note Date", "Note Type", "Place Of Supply", "Reverse Charge", "Note Supply Type", "Note Value", "Applicable % of Tax Rate", "Rate", "Taxable Value", "Cess Amount"],
                    p.Cdnr.SelectMany(g => g.Nt.SelectMany(nt => nt.Itms.Select(i => new string?[]
                    {
                        g.Ctin,
                        names.GetValueOrDefault(g.Ctin, string.Empty),
                        nt.NtNum,
                        ToolDate(nt.NtDt),
                        nt.Ntty,
                        ToolPos(nt.Pos),
                        nt.Rchrg,
                        InvoiceTypeName(nt.InvTyp),
                        Num(nt.Val),
                        string.Empty,
                        Rate(i.ItmDet.Rt),
                        Num(i.ItmDet.Txval),
                        Num(i.ItmDet.Csamt),
                    }))))));

        // Unregistered notes are a flat list with no party grouping, so there are no GSTIN or name
        // columns.
        if (p.Cdnur is { Count: > 0 })
            files.Add((
                "cdnur.csv",
                Csv(
                    ["UR Type", "Note Number", "Note Date", "Note Type", "Place Of Supply", "Note Value", "Applicable % of Tax Rate", "Rate", "Taxable Value", "Cess Amount"],
                    p.Cdnur.SelectMany(n => n.Itms.Select(i => new string?[]
                    {
                        n.Typ,
                        n.NtNum,
                        ToolDate(n.NtDt),
                        n.Ntty,
                        ToolPos(n.Pos),
                        Num(n.Val),
                        string.Empty,
                        Rate(i.ItmDet.Rt),
                        Num(i.ItmDet.Txval),
                        Num(i.ItmDet.Csamt),
                    })))));

        // Export items hold the rate and amounts directly rather than under ItmDet. A missing
        // shipping-bill date stays null, and Cell writes it as an empty cell.
        if (p.Exp is { Count: > 0 })
            files.Add((
                "exp.csv",
                Csv(
                    ["Export Type", "Invoice Number", "Invoice date", "Invoice Value", "Port Code", "Shipping Bill Number", "Shipping Bill Date", "Rate", "Taxable Value", "Cess Amount"],
                    p.Exp.SelectMany(g => g.Inv.SelectMany(inv => inv.Itms.Select(i => new string?[]
                    {
                        g.ExpTyp,
                        inv.Inum,
                        ToolDate(inv.Idt),
                        Num(inv.Val),
                        inv.Sbpcode,
                        inv.Sbnum,
                        inv.Sbdt is null ? null : ToolDate(inv.Sbdt),
                        Rate(i.Rt),
                        Num(i.Txval),
                        Num(i.Csamt),
                    }))))));

        // The null-conditional chain means a missing Nil block and an empty invoice list both
        // produce no exemp.csv.
        if (p.Nil?.Inv is { Count: > 0 } nil)
            files.Add((
                "exemp.csv",
                Csv(
                    ["Description", "Nil Rated Supplies", "Exempted(other than nil rated/non GST supply)", "Non-GST Supplies"],
                    nil.Select(n => new string?[]
                    {
                        NilDescription(n.SplyTy),
                        Num(n.NilAmt),
                        Num(n.ExptAmt),
                        Num(n.NgsupAmt),
                    }))));

        // No goods/services flag column.
        string[] hsnHeaders = ["HSN", "Description", "UQC", "Total Quantity", "Total Value", "Taxable Value", "Integrated Tax Amount", "Central Tax Amount", "State/UT Tax Amount", "Cess Amount", "Rate"];

        // All three HSN files share one header set and one row mapper, and each is written only
        // when its own list has rows.
        if (p.Hsn?.Data is { Count: > 0 } hsn)
            files.Add(("hsn.csv", Csv(hsnHeaders, HsnRows(hsn))));
        if (p.Hsn?.HsnB2b is { Count: > 0 } b2b)
            files.Add(("hsn(b2b).csv", Csv(hsnHeaders, HsnRows(b2b))));
        if (p.Hsn?.HsnB2c is { Count: > 0 } b2c)
            files.Add(("hsn(b2c).csv", Csv(hsnHeaders, HsnRows(b2c))));

        // Each document type can hold several serial ranges, and each range becomes its own row.
        // The counts are formatted with the invariant culture so no grouping separators appear.
        if (p.DocIssue?.DocDet is { Count: > 0 } docs)
            files.Add((
                "docs.csv",
                Csv(
                    ["Nature of Document", "Sr. No. From", "Sr. No. To", "Total Number", "Cancelled"],
                    docs.SelectMany(d => d.Docs.Select(x => new string?[]
                    {
                        d.DocTyp,
                        x.From,
                        x.To,
                        x.Totnum.ToString(Inv),
                        x.Cancel.ToString(Inv),
                    })))));

        // The list can be empty when every section is missing or has no rows; Gstr1Zip turns that
        // case into a README entry.
        return files;
    }

    /// <summary>
    /// Total Value falls back to the sum of taxable value and all four taxes when Val is absent.
    /// For example, a taxable value of 1000 with integrated tax of 180 and zero for the rest gives
    /// 1180.00. Quantity drops trailing zeros, so 2.500 prints as 2.5 and 3 prints as 3.
    /// </summary>
    internal static IEnumerable<string?[]> HsnRows(IEnumerable<GstnHsnItemDto> rows) =>
        rows.Select(h => new string?[]
        {
            h.HsnSc,
            h.Desc,
            UqcName(h.Uqc),
            h.Qty.ToString("0.##", Inv),
            Num(h.Val ?? (h.Txval + h.Iamt + h.Camt + h.Samt + h.Csamt)),
            Num(h.Txval),
            Num(h.Iamt),
            Num(h.Camt),
            Num(h.Samt),
            Num(h.Csamt),
            Rate(h.Rt),
        });

    /// <summary>
    /// Packages <see cref="Gstr1Files"/> as the downloadable, ready-to-import artifact.
    ///
    /// <para>Every member is written as UTF-8 WITHOUT a byte-order mark, so no BOM lands
    /// at the head of the first header field.</para>
    ///
    /// <para>When no section has rows, the archive holds a single README note saying so.</para>
    /// </summary>
    public static byte[] Gstr1Zip(Gstr1PortalPayloadDto payload, Gstr1Dto source)
    {
        // The memory stream outlives the archive and is read only after the archive has been
        // disposed.
        using var ms = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive closes. Disposing the archive is
        // what writes the zip's central directory, so the read must come after this block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Building the files inside the archive block still yields a complete list before any
            // entry is created.
            var files = Gstr1Files(payload, source);
            // The archive is never returned empty; a single README entry explains that there was
            // nothing to report.
            if (files.Count == 0)
                files = [("README.txt", "No outward supplies in this period - there is nothing to report in GSTR-1.\r\n")];

            foreach (var (name, content) in files)
            {
                // Each file becomes one compressed entry, named by its file name from Gstr1Files.
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                // The writer is declared per iteration, so it is disposed and the entry closed
                // before the next CreateEntry. Create mode allows only one open entry at a time.
                using var w = new StreamWriter(entry.Open(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                // Content already uses CRLF line ends from Csv, and the writer adds nothing else
                // because no byte-order mark is emitted.
                w.Write(content);
            }
        }

        // ToArray copies the finished bytes, so the result stays valid after the stream is
        // disposed at the end of the method.
        return ms.ToArray();
    }

    /// <summary>
    /// GSTR-3B as comma-separated rows: a heading line with the company GSTIN and the
    /// period, then one row per table.
    /// </summary>
    public static string Gstr3bCsv(Gstr3bDto d)
    {
        // The columns after the label are taxable value, integrated, central, state/UT and cess.
        // The zero-rated row carries only taxable value and IGST, and rows 3.1(d) and 3.1(e) are
        // always all zeros.
        List<string?[]> rows =
        [
            ["3.1(a) Outward taxable supplies (other than zero / nil rated, exempted)", Num(d.OutwardTaxableSupplies.TaxableValue), Num(d.OutwardTaxableSupplies.IgstAmount), Num(d.OutwardTaxableSupplies.CgstAmount), Num(d.OutwardTaxableSupplies.SgstAmount), Num(d.OutwardTaxableSupplies.CessAmount)],
            ["3.1(b) Outward taxable supplies (zero rated)", Num(d.ZeroRatedOutwardValue), Num(d.ZeroRatedIgst), Num(0m), Num(0m), Num(0m)],
            ["3.1(c) Other outward supplies (nil rated, exempted)", Num(d.NilRatedOutwardValue), Num(0m), Num(0m), Num(0m), Num(0m)],
            ["3.1(d) Inward supplies (liable to reverse charge)", Num(0m), Num(0m), Num(0m), Num(0m), Num(0m)],
            ["3.1(e) Non-GST outward supplies", Num(0m), Num(0m), Num(0m), Num(0m), Num(0m)],
        ];

        // A null list is treated as empty. Each state line becomes one row labelled with its place
        // of supply in code-name form, and the null central, state and cess values print as empty
        // cells.
        foreach (var line in d.InterStateSuppliesToUnregistered ?? [])
            rows.Add([$"3.2 Supplies to unregistered persons - {ToolPos(line.PlaceOfSupplyStateCode)}", Num(line.TaxableValue), Num(line.IgstAmount), null, null, null]);
        foreach (var line in d.InterStateSuppliesToComposition ?? [])
            rows.Add([$"3.2 Supplies to composition taxable persons - {ToolPos(line.PlaceOfSupplyStateCode)}", Num(line.TaxableValue), Num(line.IgstAmount), null, null, null]);
        foreach (var line in d.InterStateSuppliesToUinHolders ?? [])
            rows.Add([$"3.2 Supplies to UIN holders - {ToolPos(line.PlaceOfSupplyStateCode)}", Num(line.TaxableValue), Num(line.IgstAmount), null, null, null]);

        // A missing import-ITC block counts as all zeros, so the subtractions below still work and
        // 4(A)(5) equals the full book ITC.
        var import = d.ImportGoodsItc ?? new Gstr3bItcDto(0m, 0m, 0m, 0m);
        // The book ITC figures are the total from which the import share is taken out.
        var other = d.EligibleItcAsPerBooks;

        rows.Add(["4(A)(1) ITC - Import of goods", null, Num(import.IgstAmount), Num(import.CgstAmount), Num(import.SgstAmount), Num(import.CessAmount)]);
        // "All other" ITC is the book total minus the import share. For example, book IGST of 500
        // with import IGST of 120 gives 380, so 4(A)(1) plus 4(A)(5) adds back to 4(C).
        rows.Add(["4(A)(5) ITC - All other ITC", null, Num(other.IgstAmount - import.IgstAmount), Num(other.CgstAmount - import.CgstAmount), Num(other.SgstAmount - import.SgstAmount), Num(other.CessAmount - import.CessAmount)]);
        // Net ITC is printed as the full book figure, which matches the sum of the two rows above.
        rows.Add(["4(C) Net ITC available", null, Num(other.IgstAmount), Num(other.CgstAmount), Num(other.SgstAmount), Num(other.CessAmount)]);
        // Inward exempt values fill only the taxable-value column; the tax columns stay empty.
        rows.Add(["5 Exempt, nil rated and non-GST inward supplies - inter-State", Num(d.ExemptNilInwardInter), null, null, null, null]);
        rows.Add(["5 Exempt, nil rated and non-GST inward supplies - intra-State", Num(d.ExemptNilInwardIntra), null, null, null, null]);
        // The net payable figure sits alone in the last (Cess) column, with every other column
        // empty.
        rows.Add(["Net GST payable / (receivable)", null, null, null, null, Num(d.NetTaxPayable)]);

        // The heading line comes before the table header. Only the GSTIN passes through Cell,
        // because the two dates are formatted by the code itself and cannot contain a comma.
        return $"GSTR-3B,{Cell(d.CompanyGstin)},{d.FromDate.ToString("dd-MMM-yyyy", Inv)} to {d.ToDate.ToString("dd-MMM-yyyy", Inv)}\r\n" +
               Csv(["Table", "Taxable Value", "Integrated Tax", "Central Tax", "State/UT Tax", "Cess"], rows);
    }
}
