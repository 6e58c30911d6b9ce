/*
 * Converts the internal GSTR-1 and GSTR-3B report DTOs into the portal payload DTOs. The GSTR-1
 * overload walks each section in turn: B2B with SEZ, B2CL, B2CS, CDNR, CDNUR, EXP, NIL, HSN and
 * document issue. It turns rate splits into per-rate item lists, groups them by counterparty
 * GSTIN, place of supply or export type in ordinal order, and leaves a section null when it yields
 * no rows. Every amount goes through R2, every document number through SanitizeDocNum, and every
 * state code through ResolveStateCode, which falls back to the company GSTIN's prefix. The GSTR-3B
 * overload fills a fixed set of tables, several of them with zeros or empty entries. Every method
 * is static and keeps no state between calls.
 */
using System.Text;
using System.Text.RegularExpressions;
using BranoRel.Application.Features.Reports.Dtos;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Internal GST report DTO → GSTN portal JSON (V3.2 offline tool format).
/// Transaction-level tax splits are summarised into portal buckets that satisfy:
///   Taxable × Rate% = IGST (inter-state rows), or
///   Taxable × Rate% = CGST = SGST (intra-state rows).
///
/// From period 202505 the HSN summary is split into <c>hsn_b2b</c> and <c>hsn_b2c</c>.
/// </summary>
public static class GstPortalExportConverter
{
    /// <summary>First period (YYYYMM) that uses the split B2B/B2C HSN tables.</summary>
    private const int HsnSplitFromPeriod = 202505;

    /// <summary>
    /// Produces the portal's MMYYYY period from the last day of the range; 31 March 2025 gives
    /// "032025". The YYYYMM integer used for the HSN cut-over is built separately in ToGstnPayload.
    /// </summary>
    public static string ComputeFilingPeriod(DateOnly toDate)
        => $"{toDate.Month:D2}{toDate.Year:D4}"; // MMYYYY

    /// <summary>
    /// Day, month and four-digit year joined by hyphens; 5 March 2025 becomes "05-03-2025".
    /// </summary>
    public static string FormatGstDate(DateOnly date) => date.ToString("dd-MM-yyyy");

    /// <summary>
    /// Rounds half away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal R2(decimal v)
    {
        // A tiny amount such as -0.004 rounds to a zero that may still carry a sign or two decimal
        // places.
        var r = Math.Round(v, 2, MidpointRounding.AwayFromZero);
        // Returning the literal 0m makes every zero identical, which keeps the zero-row filters
        // and the serialized output uniform.
        return r == 0m ? 0m : r;
    }

    public static Gstr1PortalPayloadDto ToGstnPayload(Gstr1Dto gstr1)
    {
        // The filing period is the MMYYYY string sent to the portal. The periodInt on the next
        // line is YYYYMM (May 2025 gives 202505) so it can be compared numerically with
        // HsnSplitFromPeriod.
        var period = ComputeFilingPeriod(gstr1.ToDate);
        var periodInt = gstr1.ToDate.Year * 100 + gstr1.ToDate.Month;
        // "00" is used when the company GSTIN is missing or does not start with two digits.
        // ResolveStateCode falls back to this value for any row without a usable place of supply.
        var ownStateCode = StateFromGstin(gstr1.CompanyGstin) ?? "00";
        var payload = new Gstr1PortalPayloadDto
        {
            Gstin = (gstr1.CompanyGstin ?? string.Empty).Trim().ToUpperInvariant(),
            Fp = period,
        };

        // B2B (4A), incl. SEZ supplies which have a counterparty GSTIN + invoice.
        var b2bInvoices = new List<(string Ctin, GstnB2bInvDto Inv)>();
        // A regular B2B invoice is skipped when TaxItems leaves nothing. That happens when every
        // split is zero-rated, or when every positive-rate bucket rounds to zero in all four
        // amounts. Blank invoice types default to "R".
        foreach (var s in gstr1.B2B)
        {
            var items = TaxItems(s.RateSplits, includeZeroRate: false);
            if (items.Count == 0) continue;
            b2bInvoices.Add((NormGstin(s.PartyGstin), new GstnB2bInvDto
            {
                Inum = SanitizeDocNum(s.VoucherNumber),
                Idt = FormatGstDate(s.VoucherDate),
                Val = InvoiceValue(s.InvoiceValue, s.RateSplits),
                Pos = ResolveStateCode(s.PlaceOfSupplyStateCode, s.PartyGstin, ownStateCode),
                Rchrg = "N",
                InvTyp = string.IsNullOrWhiteSpace(s.InvoiceType) ? "R" : s.InvoiceType,
                Itms = items,
            }));
        }
        // SEZ rows come from the exports list. They are reported under B2B only when a party GSTIN
        // exists, and zero-rate splits are kept because includeZeroRate is true. The invoice type
        // encodes with or without payment.
        foreach (var s in gstr1.ExportsAndSez.Where(e => e.Category == "SEZ"))
        {
            if (string.IsNullOrWhiteSpace(s.PartyGstin)) continue;
            var items = TaxItems(s.RateSplits, includeZeroRate: true);
            if (items.Count == 0) continue;
            b2bInvoices.Add((NormGstin(s.PartyGstin), new GstnB2bInvDto
            {
                Inum = SanitizeDocNum(s.VoucherNumber),
                Idt = FormatGstDate(s.VoucherDate),
                Val = InvoiceValue(s.InvoiceValue, s.RateSplits),
                Pos = ResolveStateCode(s.PlaceOfSupplyStateCode, s.PartyGstin, ownStateCode),
                Rchrg = "N",
                InvTyp = s.WithPayment ? "SEWP" : "SEWOP",
                Itms = items,
            }));
        }
        // Invoices are grouped by the normalised GSTIN using ordinal comparison, and the groups
        // are sorted by GSTIN. Inside a group, invoices keep their input order, with regular B2B
        // rows ahead of SEZ rows.
        if (b2bInvoices.Count > 0)
        {
            payload.B2b = b2bInvoices
                .GroupBy(r => r.Ctin, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new GstnB2bGroupDto { Ctin = g.Key, Inv = g.Select(r => r.Inv).ToList() })
                .ToList();
        }

        // B2C Large (5).
        var b2cl = new List<(string Pos, GstnB2clInvDto Inv)>();
        // B2CL invoices use InterItems, which carry IGST only. No GSTIN is passed to
        // ResolveStateCode, so the place of supply is either the explicit code or the company's
        // own state.
        foreach (var s in gstr1.B2CL)
        {
            var items = InterItems(s.RateSplits, includeZeroRate: false);
            if (items.Count == 0) continue;
            b2cl.Add((ResolveStateCode(s.PlaceOfSupplyStateCode, null, ownStateCode), new GstnB2clInvDto
            {
                Inum = SanitizeDocNum(s.VoucherNumber),
                Idt = FormatGstDate(s.VoucherDate),
                Val = InvoiceValue(s.InvoiceValue, s.RateSplits),
                Itms = items,
            }));
        }
        // Groups are keyed and sorted by place-of-supply code, in the same way as the B2B
        // grouping.
        if (b2cl.Count > 0)
        {
            payload.B2cl = b2cl
                .GroupBy(r => r.Pos, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new GstnB2clGroupDto { Pos = g.Key, Inv = g.Select(r => r.Inv).ToList() })
                .ToList();
        }

        // B2C Small (7): one line per summary row with a positive rate.
        var b2cs = gstr1.B2CS
            .Where(l => l.RatePercent > 0)
            .Select(l => new GstnB2csLineDto
            {
                SplyTy = l.IsInterState ? "INTER" : "INTRA",
                Pos = ResolveStateCode(l.PlaceOfSupplyStateCode, null, ownStateCode),
                Typ = "OE",
                Rt = R2(l.RatePercent),
                Txval = R2(l.TaxableValue),
                Iamt = l.IsInterState ? R2(l.IgstAmount) : 0m,
                Camt = l.IsInterState ? 0m : R2(l.CgstAmount),
                Samt = l.IsInterState ? 0m : R2(l.SgstAmount),
                Csamt = 0m,
            })
            .Where(l => l.Txval != 0m || l.Iamt != 0m || l.Camt != 0m || l.Samt != 0m)
            .ToList();
        // Before this, B2CS drops summary rows with a zero or negative rate and rows whose rounded
        // amounts are all zero. Inter-state rows keep only IGST and intra-state rows keep only
        // CGST and SGST, whatever the other fields hold.
        if (b2cs.Count > 0) payload.B2cs = b2cs;

        // CDNR (9B). Note type disambiguated to portal's C/D codes.
        var cdnr = new List<(string Ctin, GstnCdnrNtDto Nt)>();
        foreach (var n in gstr1.CDNR)
        {
            // abs: true turns negative note amounts into magnitudes, so a credit note stored as
            // -1000 is reported as 1000. Zero-rate splits survive only for the SEWOP, SEWP and DE
            // invoice types.
            var items = TaxItems(n.RateSplits, includeZeroRate: n.InvoiceType is "SEWOP" or "SEWP" or "DE", abs: true);
            if (items.Count == 0) continue;
            // Ntty is decided by NoteTypeCode, so only a note type starting with "D" becomes a
            // debit note. Everything else, including null, becomes "C".
            cdnr.Add((NormGstin(n.PartyGstin), new GstnCdnrNtDto
            {
                Ntty = NoteTypeCode(n.NoteType),
                NtNum = SanitizeDocNum(n.VoucherNumber),
                NtDt = FormatGstDate(n.VoucherDate),
                Val = InvoiceValue(Math.Abs(n.NoteValue), n.RateSplits, abs: true),
                Pos = ResolveStateCode(n.PlaceOfSupplyStateCode, n.PartyGstin, ownStateCode),
                Rchrg = "N",
                InvTyp = string.IsNullOrWhiteSpace(n.InvoiceType) ? "R" : n.InvoiceType,
                Itms = items,
            }));
        }
        if (cdnr.Count > 0)
        {
            payload.Cdnr = cdnr
                .GroupBy(r => r.Ctin, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new GstnCdnrGroupDto { Ctin = g.Key, Nt = g.Select(r => r.Nt).ToList() })
                .ToList();
        }

        // CDNUR (9B) — B2CL note portion + EXPWP/EXPWOP.
        var cdnur = new List<GstnCdnurItemDto>();
        // Unregistered-party notes. For export types, zero-rate splits are kept and Pos is left
        // null. Any other blank or unrecognised UrType is reported as "B2CL" with a resolved place
        // of supply.
        foreach (var n in gstr1.CDNUR)
        {
            var exports = n.UrType is "EXPWP" or "EXPWOP";
            var items = InterItems(n.RateSplits, includeZeroRate: exports, abs: true);
            if (items.Count == 0) continue;
            cdnur.Add(new GstnCdnurItemDto
            {
                Typ = string.IsNullOrWhiteSpace(n.UrType) ? "B2CL" : n.UrType,
                Ntty = NoteTypeCode(n.NoteType),
                NtNum = SanitizeDocNum(n.VoucherNumber),
                NtDt = FormatGstDate(n.VoucherDate),
                Val = InvoiceValue(Math.Abs(n.NoteValue), n.RateSplits, abs: true),
                Pos = exports ? null : ResolveStateCode(n.PlaceOfSupplyStateCode, null, ownStateCode),
                Itms = items,
            });
        }
        if (cdnur.Count > 0) payload.Cdnur = cdnur;

        // EXP (6A) — exports, SEZ excluded.
        var expGroups = new List<(string ExpTyp, GstnExpInvDto Inv)>();
        // Every non-SEZ export row lands here. ExpItems applies no rate filter, so 0% exports are
        // kept, and the group key is WPAY or WOPAY from WithPayment.
        foreach (var s in gstr1.ExportsAndSez.Where(e => e.Category != "SEZ"))
        {
            var items = ExpItems(s.RateSplits);
            if (items.Count == 0) continue;
            expGroups.Add((s.WithPayment ? "WPAY" : "WOPAY", new GstnExpInvDto
            {
                Inum = SanitizeDocNum(s.VoucherNumber),
                Idt = FormatGstDate(s.VoucherDate),
                Val = InvoiceValue(s.InvoiceValue, s.RateSplits),
                Itms = items,
            }));
        }
        if (expGroups.Count > 0)
        {
            payload.Exp = expGroups
                .GroupBy(r => r.ExpTyp, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new GstnExpGroupDto { ExpTyp = g.Key, Inv = g.Select(r => r.Inv).ToList() })
                .ToList();
        }

        // NIL (table 8) — ordered by supply type.
        if (gstr1.NilSupplies is { Count: > 0 } nil)
        {
            // Amounts are rounded first, then all-zero lines are dropped and the rest are sorted
            // by supply type. The container is only set when at least one line remains.
            var lines = nil
                .Select(n => new GstnNilLineDto
                {
                    SplyTy = n.SupplyType,
                    NilAmt = R2(n.NilRatedAmount),
                    ExptAmt = R2(n.ExemptAmount),
                    NgsupAmt = R2(n.NonGstAmount),
                })
                .Where(n => n.NilAmt != 0m || n.ExptAmt != 0m || n.NgsupAmt != 0m)
                .OrderBy(n => n.SplyTy, StringComparer.Ordinal)
                .ToList();
            if (lines.Count > 0)
                payload.Nil = new GstnNilContainerDto { Inv = lines };
        }

        // HSN (12). Portal B2B HSN valid for May-2025+; before that use combined `data`.
        if (periodInt >= HsnSplitFromPeriod
            && (gstr1.HsnB2bSummary is not null || gstr1.HsnB2cSummary is not null))
        {
            // Used from period 202505 onward when either split summary exists; for example, a
            // ToDate in May 2025 gives 202505 and takes this path. No per-line total value is
            // sent. HsnB2b is always assigned, even when empty, while HsnB2c becomes null when it
            // has no rows.
            var hsnB2b = HsnItems(gstr1.HsnB2bSummary, includeValue: false);
            var hsnB2c = HsnItems(gstr1.HsnB2cSummary, includeValue: false);
            if (hsnB2b.Count > 0 || hsnB2c.Count > 0)
                payload.Hsn = new GstnHsnContainerDto
                {
                    HsnB2b = hsnB2b,
                    HsnB2c = hsnB2c.Count > 0 ? hsnB2c : null,
                };
        }
        else
        {
            // Earlier periods, or any period where both split summaries are null, use the combined
            // summary, which includes the per-line total value.
            var hsn = HsnItems(gstr1.HsnSummary, includeValue: true);
            if (hsn.Count > 0) payload.Hsn = new GstnHsnContainerDto { Data = hsn };
        }

        // DOC_ISSUE (13) — grouped by document type (SR no. 1..12).
        if (gstr1.DocumentSummary.Count > 0)
        {
            // Rows are grouped by document serial number and the groups sorted ascending. Num
            // restarts at 1 inside each group. NetIssue is clamped at zero, so 10 issued with 12
            // cancelled gives 0 rather than -2.
            var docDet = gstr1.DocumentSummary
                .GroupBy(d => d.DocNum)
                .OrderBy(g => g.Key)
                .Select(g => new GstnDocDetDto
                {
                    DocNum = g.Key,
                    DocTyp = DocTypeName(g.Key),
                    Docs = g.Select((d, idx) => new GstnDocLineDto
                    {
                        Num = idx + 1,
                        From = SanitizeDocNum(d.FromNumber),
                        To = SanitizeDocNum(d.ToNumber),
                        Totnum = d.TotalCount,
                        Cancel = d.CancelledCount,
                        NetIssue = Math.Max(0, d.TotalCount - d.CancelledCount),
                    }).ToList(),
                })
                .ToList();
            payload.DocIssue = new GstnDocIssueContainerDto { DocDet = docDet };
        }

        return payload;
    }

    /// <summary>
    /// Any serial number outside 1..12 gets the label for serial 1, while DocNum still keeps the
    /// original number.
    /// </summary>
    private static string DocTypeName(int docNum) => docNum switch
    {
        1 => "Invoices for outward supply",
        2 => "Invoices for inward supply from unregistered person",
        3 => "Revised Invoice",
        4 => "Debit Note",
        5 => "Credit Note",
        6 => "Receipt voucher",
        7 => "Payment Voucher",
        8 => "Refund voucher",
        9 => "Delivery Challan for job work",
        10 => "Delivery Challan for supply on approval",
        11 => "Delivery Challan in case of liquid gas",
        12 => "Delivery Challan in cases other than by way of supply (excluding at S no. 9 to 11)",
        _ => "Invoices for outward supply",
    };

    /// <summary>
    /// The test is case-insensitive, so "Debit" and "dr" both give "D".
    /// </summary>
    private static string NoteTypeCode(string noteType)
        => noteType is not null && noteType.StartsWith("D", StringComparison.OrdinalIgnoreCase) ? "D" : "C";

    /// <summary>Portal requires <c>val</c> &gt;= sum of line tax components (inter/intra).</summary>
    private static decimal InvoiceValue(decimal booked, IReadOnlyList<GstRateSplitDto> splits, bool abs = false)
    {
        // The portal value is the larger of the booked value and taxable value plus all tax
        // components. For example, booked 1000 with a split of 1000 taxable and 180 IGST gives
        // 1180. With abs, each component is summed as a magnitude; callers then also pass Math.Abs
        // of the note value.
        var fromTax = splits.Sum(s => abs
            ? Math.Abs(s.TaxableValue) + Math.Abs(s.IgstAmount) + Math.Abs(s.CgstAmount) + Math.Abs(s.SgstAmount)
            : s.TaxableValue + s.IgstAmount + s.CgstAmount + s.SgstAmount);
        return R2(Math.Max(booked, fromTax));
    }

    /// <summary>Items with IGST, CGST and SGST per rate (B2B, SEZ and CDNR).</summary>
    private static List<GstnItmDto> TaxItems(
        IEnumerable<GstRateSplitDto> splits,
        bool includeZeroRate,
        bool abs = false)
        => splits
            .Where(s => includeZeroRate || s.RatePercent > 0)
            .GroupBy(s => R2(s.RatePercent))
            .OrderBy(g => g.Key)
            .Select(g => new
            {
                Rate = g.Key,
                Txval = R2(g.Sum(s => abs ? Math.Abs(s.TaxableValue) : s.TaxableValue)),
                Iamt = R2(g.Sum(s => abs ? Math.Abs(s.IgstAmount) : s.IgstAmount)),
                Camt = R2(g.Sum(s => abs ? Math.Abs(s.CgstAmount) : s.CgstAmount)),
                Samt = R2(g.Sum(s => abs ? Math.Abs(s.SgstAmount) : s.SgstAmount)),
            })
            .Where(x => x.Txval != 0m || x.Iamt != 0m || x.Camt != 0m || x.Samt != 0m)
            .Select((x, idx) => new GstnItmDto
            {
                Num = idx + 1,
                ItmDet = new GstnItmDetDto
                {
                    Rt = x.Rate,
                    Txval = x.Txval,
                    Iamt = x.Iamt,
                    Camt = x.Camt,
                    Samt = x.Samt,
                    Csamt = 0m,
                },
            })
            .ToList();

    /// <summary>Inter-state items: IGST only.</summary>
    private static List<GstnInterItmDto> InterItems(
        IEnumerable<GstRateSplitDto> splits,
        bool includeZeroRate,
        bool abs = false)
        => splits
            .Where(s => includeZeroRate || s.RatePercent > 0)
            .GroupBy(s => R2(s.RatePercent))
            .OrderBy(g => g.Key)
            .Select(g => new
            {
                Rate = g.Key,
                Txval = R2(g.Sum(s => abs ? Math.Abs(s.TaxableValue) : s.TaxableValue)),
                Iamt = R2(g.Sum(s => abs ? Math.Abs(s.IgstAmount) : s.IgstAmount)),
            })
            .Where(x => x.Txval != 0m || x.Iamt != 0m)
            .Select((x, idx) => new GstnInterItmDto
            {
                Num = idx + 1,
                ItmDet = new GstnInterItmDetDto
                {
                    Rt = x.Rate,
                    Txval = x.Txval,
                    Iamt = x.Iamt,
                    Csamt = 0m,
                },
            })
            .ToList();

    /// <summary>
    /// Export items have no serial number and no rate filter. Buckets are grouped by rounded rate
    /// and ascending, and a bucket is dropped only when both its rounded taxable value and IGST are
    /// zero.
    /// </summary>
    private static List<GstnExpItmDto> ExpItems(IEnumerable<GstRateSplitDto> splits)
        => splits
            .GroupBy(s => R2(s.RatePercent))
            .OrderBy(g => g.Key)
            .Select(g => new GstnExpItmDto
            {
                Txval = R2(g.Sum(s => s.TaxableValue)),
                Rt = g.Key,
                Iamt = R2(g.Sum(s => s.IgstAmount)),
                Csamt = 0m,
            })
            .Where(x => x.Txval != 0m || x.Iamt != 0m)
            .ToList();

    /// <summary>HSN rows with a taxable value or quantity; codes and descriptions are sanitized.</summary>
    private static List<GstnHsnItemDto> HsnItems(
        IReadOnlyList<Gstr1HsnLineDto>? lines,
        bool includeValue)
    {
        // A missing summary yields an empty list. The split-HSN path relies on this when only one
        // of the two summaries is present.
        if (lines is null) return [];

        // Rows with neither taxable value nor quantity are removed before the index is taken, so
        // Num stays consecutive from 1. A code counts as a service when its sanitized form starts
        // with "99", and that includes the 999999 placeholder used for missing codes.
        return lines
            .Where(h => h.TaxableValue != 0m || h.Quantity != 0m)
            .Select(h => new { Line = h, Code = SanitizeHsn(h.HsnCode) })
            .Select((x, idx) => new
            {
                x.Line,
                x.Code,
                idx,
                IsService = x.Code.StartsWith("99", StringComparison.Ordinal),
            })
            .Select(x => new GstnHsnItemDto
            {
                Num = x.idx + 1,
                HsnSc = x.Code,
                Desc = SanitizeHsnDescription(x.Line.Description),
                // Service lines (HSN 99...) use NA / 0; goods default the UQC to NOS.
                Uqc = x.IsService ? "NA" : string.IsNullOrWhiteSpace(x.Line.Uqc) ? "NOS" : x.Line.Uqc.Trim().ToUpperInvariant(),
                Qty = x.IsService ? 0m : R2(x.Line.Quantity),
                Val = includeValue ? R2(x.Line.TotalValue) : null,
                Rt = R2(x.Line.RatePercent),
                Txval = R2(x.Line.TaxableValue),
                Iamt = R2(x.Line.IgstAmount),
                Camt = R2(x.Line.CgstAmount),
                Samt = R2(x.Line.SgstAmount),
                Csamt = R2(x.Line.CessAmount),
            })
            .ToList();
    }

    /// <summary>
    /// Builds the GSTR-3B summary. Outward supplies, zero-rated and nil-rated values, inter-state
    /// supplies, eligible ITC and exempt inward supplies come from the DTO. Reverse-charge inward,
    /// non-GST outward, ITC reversals, ineligible ITC and interest or late fee are sent as zero or
    /// empty entries.
    /// </summary>
    public static Gstr3bPortalPayloadDto ToGstnPayload(Gstr3bDto gstr3b)
    {
        // This is the same fallback as in GSTR-1; it places inter-state rows that have no usable
        // place-of-supply code.
        var ownStateCode = StateFromGstin(gstr3b.CompanyGstin) ?? "00";

        // Table 4(A) uses the portal ITC type codes IMPG/IMPS/ISRC/ISD/OTH;
        // all ITC other than goods imports goes in OTH.
        var eligible = gstr3b.EligibleItcAsPerBooks;
        // Without an import figure, IMPG is reported as all zeros and OTH takes the whole eligible
        // amount.
        var imports = gstr3b.ImportGoodsItc ?? new Gstr3bItcDto(0m, 0m, 0m, 0m);
        // Only IGST and cess are reduced by the import share; CGST and SGST pass through
        // unchanged. For example, eligible IGST 500 with import IGST 200 gives 200 under IMPG and
        // 300 under OTH.
        var otherItc = new Gstr3bItcDto(
            eligible.IgstAmount - imports.IgstAmount,
            eligible.CgstAmount,
            eligible.SgstAmount,
            eligible.CessAmount - imports.CessAmount);

        // ItcNet repeats the full eligible totals. With no reversals reported, net ITC equals the
        // IMPG and OTH rows combined.
        return new Gstr3bPortalPayloadDto
        {
            Gstin = (gstr3b.CompanyGstin ?? string.Empty).Trim().ToUpperInvariant(),
            RetPeriod = ComputeFilingPeriod(gstr3b.ToDate),
            SupDetails = new Gstr3bPortalSupDetailsDto
            {
                OsupDet = new Gstr3bPortalOsupDetDto
                {
                    Txval = R2(gstr3b.OutwardTaxableSupplies.TaxableValue),
                    Iamt = R2(gstr3b.OutwardTaxableSupplies.IgstAmount),
                    Camt = R2(gstr3b.OutwardTaxableSupplies.CgstAmount),
                    Samt = R2(gstr3b.OutwardTaxableSupplies.SgstAmount),
                    Csamt = R2(gstr3b.OutwardTaxableSupplies.CessAmount),
                },
                OsupZero = new Gstr3bPortalOsupZeroDto
                {
                    Txval = R2(gstr3b.ZeroRatedOutwardValue),
                    Iamt = R2(gstr3b.ZeroRatedIgst),
                    Csamt = 0m,
                },
                OsupNilExmp = new Gstr3bPortalOsupNilExmpDto { Txval = R2(gstr3b.NilRatedOutwardValue) },
                IsupRev = new Gstr3bPortalIsupRevDto(),
                OsupNonGst = new Gstr3bPortalOsupNilExmpDto { Txval = 0m },
            },
            InterSup = new Gstr3bPortalInterSupDto
            {
                UnregDetails = InterSupLines(gstr3b.InterStateSuppliesToUnregistered, ownStateCode),
                CompDetails = InterSupLines(gstr3b.InterStateSuppliesToComposition, ownStateCode),
                UinDetails = InterSupLines(gstr3b.InterStateSuppliesToUinHolders, ownStateCode),
            },
            ItcElg = new Gstr3bPortalItcElgDto
            {
                ItcAvl = new List<Gstr3bPortalItcItemDto>
                {
                    Avl("IMPG", imports),
                    Empty("IMPS"),
                    Empty("ISRC"),
                    Empty("ISD"),
                    Avl("OTH", otherItc),
                },
                ItcRev = new List<Gstr3bPortalItcItemDto> { Empty("RUL"), Empty("OTH") },
                ItcNet = new Gstr3bPortalItcNetDto
                {
                    Iamt = R2(eligible.IgstAmount),
                    Camt = R2(eligible.CgstAmount),
                    Samt = R2(eligible.SgstAmount),
                    Csamt = R2(eligible.CessAmount),
                },
                ItcInelg = new List<Gstr3bPortalItcItemDto> { Empty("RUL"), Empty("OTH") },
            },
            InwardSup = new Gstr3bPortalInwardSupDto
            {
                IsupDetails = new List<Gstr3bPortalInwardLineDto>
                {
                    new()
                    {
                        // Exempt and nil inward supplies all go on the GST row, split into
                        // inter-state and intra-state; the NONGST row stays zero.
                        Ty = "GST",
                        Inter = R2(gstr3b.ExemptNilInwardInter),
                        Intra = R2(gstr3b.ExemptNilInwardIntra),
                    },
                    new() { Ty = "NONGST", Inter = 0m, Intra = 0m }, // not tracked separately
                },
            },
            IntrLtfee = new Gstr3bPortalIntrLtFeeDto(),
        };

        // Local helper for an ITC row. It rounds each component of the given totals through R2.
        static Gstr3bPortalItcItemDto Avl(string ty, Gstr3bItcDto v) => new()
        {
            Ty = ty,
            Iamt = R2(v.IgstAmount),
            Camt = R2(v.CgstAmount),
            Samt = R2(v.SgstAmount),
            Csamt = R2(v.CessAmount),
        };

        // Emits a row that carries only its type code, with every amount left at its default.
        static Gstr3bPortalItcItemDto Empty(string ty) => new() { Ty = ty };
    }

    /// <summary>
    /// A null list is treated as empty. Lines are grouped by resolved place of supply, and IGST and
    /// taxable value are summed before rounding. A state whose rounded totals are both zero is
    /// dropped.
    /// </summary>
    private static List<Gstr3bPortalInterSupLineDto> InterSupLines(
        IReadOnlyList<Gstr3bInterStateSupplyLineDto> lines,
        string ownStateCode)
        => (lines ?? Array.Empty<Gstr3bInterStateSupplyLineDto>())
            .GroupBy(
                l => ResolveStateCode(l.PlaceOfSupplyStateCode, null, ownStateCode),
                StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => new Gstr3bPortalInterSupLineDto
            {
                Pos = g.Key,
                Txval = R2(g.Sum(l => l.TaxableValue)),
                Iamt = R2(g.Sum(l => l.IgstAmount)),
            })
            .Where(l => l.Txval != 0m || l.Iamt != 0m)
            .ToList();

    /// <summary>
    /// Null becomes an empty string, so rows without a GSTIN share one group keyed "".
    /// </summary>
    private static string NormGstin(string gstin)
        => (gstin ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Returns the first two characters only when both are digits; a shorter or non-numeric GSTIN
    /// yields null.
    /// </summary>
    private static string? StateFromGstin(string? gstin)
    {
        var g = gstin?.Trim();
        return g is { Length: >= 2 } && char.IsDigit(g[0]) && char.IsDigit(g[1])
            ? g[..2] : null;
    }

    /// <summary>Explicit 2-digit state code, else the GSTIN prefix, else the own state code.</summary>
    private static string ResolveStateCode(string? stateCode, string? gstin, string ownStateCode)
    {
        // Any non-blank code that is two characters after trimming is accepted as is, without a
        // digit check. A one-character value such as " 7 " falls through to the GSTIN prefix and
        // then to the own state.
        if (!string.IsNullOrWhiteSpace(stateCode) && stateCode.Trim().Length == 2)
            return stateCode.Trim();
        return StateFromGstin(gstin) ?? ownStateCode;
    }

    /// <summary>Portal document numbers: letters, numbers, hyphen, '/' only (e.g. "DOC/79/01").</summary>
    private static readonly Regex PortalDocNumber =
        new("^[A-Za-z0-9][A-Za-z0-9\\-/]{0,15}$", RegexOptions.Compiled);

    /// <summary>
    /// Matches 1 to 16 characters of ASCII letters, digits, hyphen and slash, with a letter or
    /// digit first.
    /// </summary>
    public static bool IsPortalSafeDocNumber(string docNum)
        => !string.IsNullOrWhiteSpace(docNum) && PortalDocNumber.IsMatch(docNum);

    /// <summary>Portal accepts letters, numbers, hyphen and '/' (e.g. "DOC/79/01").</summary>
    public static string SanitizeDocNum(string docNum)
    {
        // Blank input becomes "1", and so does any input that has nothing left after cleaning.
        // Every result satisfies IsPortalSafeDocNumber.
        if (string.IsNullOrWhiteSpace(docNum)) return "1";

        var sb = new StringBuilder(docNum.Length);
        foreach (var ch in docNum.Trim())
        {
            // The code-point check limits letters and digits to ASCII. Everything else, including
            // spaces, is dropped rather than replaced, so "A B_12/7" becomes "AB12/7".
            if (ch < 128 && (char.IsLetterOrDigit(ch) || ch == '-' || ch == '/'))
                sb.Append(ch);
        }

        var cleaned = sb.ToString().TrimStart('-', '/');
        // When the result is too long, the last 16 characters are kept so the trailing sequence
        // part survives. Leading separators exposed by the cut are trimmed again, which can leave
        // fewer than 16.
        if (cleaned.Length > 16) cleaned = cleaned[^16..].TrimStart('-', '/');
        return cleaned.Length > 0 ? cleaned : "1";
    }

    /// <summary>Keeps the digits of the HSN code; 999999 when there are none.</summary>
    private static string SanitizeHsn(string? hsn)
    {
        // A blank code or any code containing "No HSN" gets the 999999 placeholder. That
        // placeholder starts with "99", so HsnItems treats such lines as services.
        if (string.IsNullOrWhiteSpace(hsn) || hsn.Contains("No HSN", StringComparison.OrdinalIgnoreCase))
            return "999999";

        // Keeps digits only, so "8471.30" becomes "847130". A code with no digits falls back to
        // the placeholder.
        var digits = new string(hsn.Where(char.IsDigit).ToArray());
        return digits.Length > 0 ? digits : "999999";
    }

    /// <summary>HSN description: ASCII letters/digits and basic punctuation; max 30 chars on portal.</summary>
    private static string SanitizeHsnDescription(string? description)
    {
        // A blank description becomes "Goods", as does any description that is empty after
        // cleaning.
        if (string.IsNullOrWhiteSpace(description)) return "Goods";

        var sb = new StringBuilder();
        foreach (var ch in description.Trim())
        {
            // Disallowed characters become spaces instead of being dropped, so words joined by
            // symbols stay apart; "Nuts&Bolts" becomes "Nuts Bolts".
            if (ch < 128 && (char.IsLetterOrDigit(ch) || ch is ' ' or '(' or ')' or ',' or '-' or '.' or '/'))
                sb.Append(ch);
            else
                sb.Append(' ');
        }

        // Runs of whitespace collapse to one space. The text is then cut to 30 characters and any
        // trailing space left by the cut is removed.
        var cleaned = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        if (cleaned.Length > 30) cleaned = cleaned[..30].TrimEnd();
        return cleaned.Length > 0 ? cleaned : "Goods";
    }
}
