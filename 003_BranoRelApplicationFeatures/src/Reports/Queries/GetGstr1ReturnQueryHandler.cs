/*
 * Builds a GSTR-1 return for one company and GSTIN scope over a date range. Handle loads the
 * scoped sales-side vouchers and keeps the posted sales, debit notes and credit notes that have
 * item lines. For each of these it computes one VoucherContext through Analyze and one
 * GstVoucherRates result, and keeps both in dictionaries keyed by voucher Id. It then makes three
 * passes over the same invoices. The first routes each voucher into the B2B, B2CL, B2CS, CDNR,
 * CDNUR, export/SEZ and nil-rated buckets. The second collects data-quality exceptions with
 * suggested corrections, and the third rolls item lines up into HSN tables. Because the passes
 * share those dictionaries, every section sees the same party classification and the same rates,
 * and credit notes count negative throughout.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Stateless apart from the injected context, so one instance can serve each query independently.
/// </summary>
public class GetGstr1ReturnQueryHandler
    : IRequestHandler<GetGstr1ReturnQuery, Gstr1Dto>
{
    /// <summary>
    /// Used for the GSTIN scope lookup, the voucher load and the HSN-suggestion query on stock
    /// items.
    /// </summary>
    private readonly IApplicationDbContext _db;
    public GetGstr1ReturnQueryHandler(IApplicationDbContext db)
        => _db = db;

    // GST rates the portal accepts.
    private static readonly HashSet<decimal> PortalRates = new()
    {
        0.0m, 0.1m, 0.25m, 1.0m, 1.5m, 3.0m, 5.0m, 6.0m, 7.5m, 12.0m, 14.0m, 15.0m, 18.0m, 28.0m, 40.0m
    };

    /// <summary>
    /// B2CL invoice-value threshold for vouchers dated before the change-over date
    /// (<c>₹2,50,000</c>); from 01 Aug 2024 the threshold is <c>₹1,00,000</c>.
    /// </summary>
    internal const decimal B2clThresholdLegacy = 250_000m;

    /// <summary>
    /// Current B2CL limit. Call sites test InvoiceValue strictly greater than the limit, so an
    /// invoice exactly at the limit goes to B2CS.
    /// </summary>
    internal const decimal B2clThreshold       = 100_000m;

    /// <summary>Change-over date - vouchers with <c>VoucherDate &lt; B2clThresholdChangeDate</c> use the legacy threshold.</summary>
    internal static readonly DateOnly B2clThresholdChangeDate = new(2024, 8, 1);

    /// <summary>
    /// Returns the current limit on or after the change-over date and the legacy one before it. For
    /// an inter-state unregistered invoice worth 1,50,000, this gives B2CL when the voucher is
    /// dated after the change-over and B2CS when dated before.
    /// </summary>
    internal static decimal B2clLimitFor(DateOnly invoiceDate)
        => invoiceDate >= B2clThresholdChangeDate ? B2clThreshold : B2clThresholdLegacy;

    /// <summary>
    /// Picks the voucher's dominant LINE (highest amount) and derives the GST
    /// classification from its ledger: party GSTIN, state, registration type.
    /// SEZ/export must come from the ledger registration type - 'not intra-state' would wrongly
    /// route local SEZ vouchers to the inter-state exports buckets. No GSTIN falls back to the
    /// state-based inter-state test (unknown party state can't be called intra-state).
    /// </summary>
    internal static VoucherContext Analyze(Voucher voucher, string? companyState, string? companyStateCode)
    {
        // Ledger context (party GSTIN/state, registration) drives B2B/B2C/SEZ/export classification
        var creditLine = voucher.Lines
            .OrderByDescending(l => l.Amount)
            .FirstOrDefault();
        // Takes the highest-amount line on either side, not only credit lines. Ties keep the first
        // line in Lines order because OrderByDescending is stable. A voucher with no lines leaves
        // the party ledger null.
        var partyLedger = creditLine?.Ledger;

        // Debit and credit totals are summed separately so the result does not depend on which
        // side the party line was posted to.
        var debitTotal  = voucher.Lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
        var creditTotal = voucher.Lines.Where(l => l.Side == BalanceType.Credit).Sum(l => l.Amount);
        // For a balanced voucher both totals are equal, for example 11,800 each, which gives
        // 11,800. On an unbalanced voucher the larger side wins, and a voucher with no lines gives
        // 0.
        var invoiceValue = Math.Max(debitTotal, creditTotal); // deterministic gross amount

        // Billed GSTIN and state on the voucher take precedence over the ledger's saved values.
        // Registration type always comes from the ledger and is null when no ledger was found.
        var party = AnalyzeParty(voucher.BuyerGstin, voucher.BuyerState, partyLedger?.Gstin, partyLedger?.State,
            partyLedger?.GstRegistrationType, companyState, companyStateCode);

        // Party keeps the ledger itself, so later code can read its Id, Name and registration type
        // for exception messages and suggested corrections.
        return new VoucherContext(partyLedger, party.Gstin, party.State, party.StateCode,
            party.IsRegistered, party.IsExport, party.IsSez, party.IsDeemed, party.IsInterState, invoiceValue);
    }

    /// <summary>
    /// The party's GST position from a billed GSTIN (else the ledger's): state from the State you
    /// selected on the voucher, else the party's saved state, else the GSTIN's first two digits;
    /// SEZ, export and deemed export from the ledger's registration type (an export party is not
    /// treated as registered); inter-state for SEZ/export, else a state-code comparison with the
    /// company (state-name fallback for GSTIN-less parties).
    /// </summary>
    internal static PartyGstPosition AnalyzeParty(
        string? buyerGstin, string? buyerState, string? partyGstin, string? partyState,
        GstRegistrationType? regType, string? companyState, string? companyStateCode)
    {
        // The billed GSTIN is used when it is non-blank, otherwise the ledger's. Either way it is
        // trimmed and upper-cased, so later ordinal comparisons against the company GSTIN and
        // state codes work on one form.
        var gstin = (string.IsNullOrWhiteSpace(buyerGstin)
            ? partyGstin?.Trim().ToUpperInvariant() : buyerGstin.Trim().ToUpperInvariant());
        // A whitespace-only ledger GSTIN survives the first test as an empty string. It is nulled
        // here so every later check can treat null as having no GSTIN.
        if (string.IsNullOrWhiteSpace(gstin)) gstin = null;

        // State is never null: it becomes the billed state, else the ledger state, else an empty
        // string.
        var state = string.IsNullOrWhiteSpace(buyerState)
            ? partyState?.Trim() ?? string.Empty
            : buyerState.Trim();
        // The state name is looked up first. Only when that fails are the GSTIN's first two
        // characters used, and only if both are digits. For example, an empty state with a GSTIN
        // starting "27" gives stateCode "27".
        var stateCode = GstStateCodes.TryGetCode(state)
                     ?? (gstin is { Length: >= 2 } g
                            && char.IsDigit(g[0]) && char.IsDigit(g[1]) ? g[..2] : null);
        // When only a code is known, the state name is filled from it. If the name lookup also
        // fails the code itself becomes the state, which matters because B2CS rows are keyed by
        // this string.
        if (string.IsNullOrWhiteSpace(state) && stateCode is not null)
            state = GstStateCodes.TryGetStateName(stateCode) ?? stateCode;

        // Registration type is a single value, so at most one of deemed, SEZ and export can be
        // true.
        var isDeemed = regType == GstRegistrationType.DeemedExport;
        var isSez    = regType == GstRegistrationType.Sez;
        var isExport = regType == GstRegistrationType.OverseasExport;

        // SEZ and export parties are always inter-state. Otherwise the state codes are compared
        // when both are known, else the state names case-insensitively. If either side's state is
        // unknown, the result is false (intra-state). Example: party code "29" against company
        // code "27" gives true.
        var isInterState = isExport || isSez
            || (!string.IsNullOrEmpty(stateCode) && !string.IsNullOrEmpty(companyStateCode)
                ? !string.Equals(stateCode, companyStateCode, StringComparison.OrdinalIgnoreCase)
                : !string.IsNullOrEmpty(state) && !string.IsNullOrEmpty(companyState)
                    && !string.Equals(state, companyState, StringComparison.OrdinalIgnoreCase));

        // An export party is never registered even when it has a GSTIN. SEZ and deemed-export
        // parties count as registered whenever a GSTIN is present.
        var isRegistered = !isExport && gstin != null;

        return new PartyGstPosition(gstin, state, stateCode, isRegistered, isExport, isSez, isDeemed, isInterState);
    }

    // Suggests an HSN code for each stock item on these vouchers that has none: the most common
    // code among the company's items with the same name, else among items in the same item group.
    private async Task<Dictionary<Guid, string>> SuggestHsnCodesAsync(
        Guid companyId, IEnumerable<Voucher> vouchers, CancellationToken ct)
    {
        // Collects each distinct stock item lacking an HSN code across all the given vouchers, so
        // every item is looked up once.
        var missingItems = vouchers
            .SelectMany(v => v.ItemLines)
            .Where(il => il.StockItem != null && string.IsNullOrWhiteSpace(il.StockItem.HsnCode))
            .Select(il => il.StockItem!)
            .DistinctBy(s => s.Id)
            .ToList();

        var suggested = new Dictionary<Guid, string>();
        // Returns an empty map without querying the database when nothing is missing.
        if (missingItems.Count == 0) return suggested;

        // Loads every company item that has a non-empty HSN once and filters in memory per missing
        // item. Codes that are only whitespace pass this filter but are dropped by
        // MostCommonCode's trim.
        var candidates = await _db.StockItems
            .AsNoTracking()
            .Where(s => s.CompanyId == companyId
                     && s.HsnCode != null && s.HsnCode != "")
            .Select(s => new { s.Name, s.ItemGroupId, s.HsnCode })
            .ToListAsync(ct);

        foreach (var item in missingItems)
        {
            // A name match (trimmed, case-insensitive) wins. The item-group fallback runs only
            // when the name gives no code and the item has a group.
            var name = item.Name.Trim();
            var suggestion =
                MostCommonCode(candidates.Where(k => string.Equals(k.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)).Select(k => k.HsnCode!))
                ?? (item.ItemGroupId is null ? null
                    : MostCommonCode(candidates.Where(k => k.ItemGroupId == item.ItemGroupId).Select(k => k.HsnCode!)));
            // Items with no suggestion are left out of the map, so callers must use TryGetValue.
            if (suggestion != null) suggested[item.Id] = suggestion;
        }
        return suggested;
    }

    /// <summary>
    /// Groups item lines by the voucher's billed rate and applies tax to each group's summed
    /// taxable amount, with no rounding. Example: lines of 1,000 and 500 at 18% intra-state give
    /// taxable 1,500, tax 270, CGST 135 and SGST 135. Inter-state puts all 270 in IGST. A voucher
    /// without item lines gives an empty list.
    /// </summary>
    private static List<GstRateSplitDto> BuildRateSplits(Voucher voucher, bool isInterState, GstVoucherRates.Result rates)
    {
        var result = new List<GstRateSplitDto>();
        foreach (var group in voucher.ItemLines.GroupBy(il => rates.RateOf(il)))
        {
            var taxable = group.Sum(il => il.Amount);
            var tax = taxable * group.Key / 100m;
            if (isInterState)
                result.Add(new GstRateSplitDto(group.Key, taxable, tax, 0, 0));
            else
                result.Add(new GstRateSplitDto(group.Key, taxable, 0, tax / 2, tax / 2));
        }
        // Splits are returned in ascending rate order.
        return result.OrderBy(s => s.RatePercent).ToList();
    }

    // GSTR-1 "Invoice Value" under SEWP/SEWOP/EXPWP/EXPWOP/B2CL is the RECEIVER'S COST -
    // taxable value PLUS tax - not the taxable value the edit screen reports. A voucher whose
    // POSTED amount already is that figure shows a negligible gap (rounding / line discounts).
    internal static bool InferWithPayment(IReadOnlyList<GstRateSplitDto> splits, decimal invoiceValue)
    {
        // Judges "with payment" by whether the invoice value already includes the tax, allowing a
        // 2.00 shortfall.
        var tax = splits.Sum(s => s.IgstAmount + s.CgstAmount + s.SgstAmount);
        // A supply taxed only at 0% has no tax to detect, so it is treated as without payment.
        if (tax <= 0) return false;
        var taxable = splits.Sum(s => s.TaxableValue);
        // Example: taxable 10,000 at 18% gives tax 1,800. An invoice value of 11,800 leaves a gap
        // of 1,800, which is at least 1,798, so the result is true. An invoice value of 10,000
        // leaves a gap of 0, so the result is false.
        return invoiceValue - taxable >= tax - 2.00m;
    }

    /// <summary>
    /// Keeps the rate and taxable value of each split and zeroes only the three tax amounts, using
    /// a record with-expression.
    /// </summary>
    private static List<GstRateSplitDto> WithoutTax(IReadOnlyList<GstRateSplitDto> splits)
        => splits.Select(s => s with { IgstAmount = 0, CgstAmount = 0, SgstAmount = 0 }).ToList();

    public async Task<Gstr1Dto> Handle(GetGstr1ReturnQuery request, CancellationToken cancellationToken)
    {
        // The scope supplies the company's state, GSTIN and state code, and filters the voucher
        // query.
        var scope = await GstinScope.ResolveAsync(_db, request.CompanyId, request.Gstin, cancellationToken);
        var companyState = scope.State;
        // The normalised company GSTIN is compared against the party GSTIN to detect a supply to
        // oneself.
        var companyGstin = GstinScope.Normalise(scope.Gstin);
        var companyStateCode = scope.StateCode;

        // Ledgers, stock items and units are eagerly loaded because every later pass reads them in
        // memory. AsNoTracking suits this read-only query. Ordering by date and then number fixes
        // the order in which rows are added to each section.
        var vouchers = await scope.Apply(_db.Vouchers)
            .AsNoTracking()
            .Include(v => v.VoucherType)
            .Include(v => v.Lines)
                .ThenInclude(l => l.Ledger)
            .Include(v => v.ItemLines)
                .ThenInclude(l => l.StockItem)
                    .ThenInclude(s => s!.Unit)
            .Where(v => v.CompanyId == request.CompanyId
                     && v.VoucherDate >= request.FromDate
                     && v.VoucherDate <= request.ToDate
                     // A voucher with no voucher type can't be classified.
                     && v.VoucherType != null
                     && (v.VoucherType.Category == VoucherCategory.Sales
                         || v.VoucherType.Category == VoucherCategory.DebitNote
                         || v.VoucherType.Category == VoucherCategory.CreditNote
                         || v.VoucherType.Category == VoucherCategory.SalesOrder))
            .OrderBy(v => v.VoucherDate).ThenBy(v => v.VoucherNumber)
            .ToListAsync(cancellationToken);

        // Posted sales, debit notes and credit notes with item lines are reported; credit notes
        // become negative rows in the same buckets.
        var invoices = vouchers
            .Where(v => v.Status == VoucherStatus.Posted
                      && (v.VoucherType.Category == VoucherCategory.Sales
                       || v.VoucherType.Category == VoucherCategory.CreditNote
                       || v.VoucherType.Category == VoucherCategory.DebitNote)
                      && v.ItemLines.Count > 0)
            .ToList();

        // Classification runs once per invoice, and every later pass reads this map rather than
        // re-analysing.
        var contexts = invoices.ToDictionary(v => v.Id, v => Analyze(v, companyState, companyStateCode));

        // One shared rate derivation for the whole pass - every section reports a voucher
        // at the same rate.
        var billedRates = invoices.ToDictionary(v => v.Id, GstVoucherRates.For);

        // B2B, B2CL, CDNR, CDNUR and export rows are per voucher. B2CS is aggregated by state and
        // rate.
        var b2b   = new List<Gstr1B2BInvoiceDto>();
        var b2cl  = new List<Gstr1B2clInvoiceDto>();
        var b2cs  = new Dictionary<(string State, decimal Rate), Gstr1B2csAccumulator>();
        var cdnr  = new List<Gstr1CdnrNoteDto>();
        var cdnur = new List<Gstr1CdnurNoteDto>();
        var exp   = new List<Gstr1ExportOrSezInvoiceDto>();

        // Nil-rated supply totals per supply type: inter/intra-state, to registered/unregistered.
        var nilTotals = new Dictionary<string, decimal>
        {
            ["INTRB2B"] = 0m,
            ["INTRAB2B"] = 0m,
            ["INTRB2C"] = 0m,
            ["INTRAB2C"] = 0m
        };

        // First pass: routes each voucher into exactly one return section. Debit notes are not
        // credit notes, so they follow the invoice branches with positive amounts.
        foreach (var voucher in invoices)
        {
            var isCreditNote = voucher.VoucherType.Category == VoucherCategory.CreditNote;
            var ctx = contexts[voucher.Id];
            // These splits, with tax still included, are the starting point for every branch
            // below. Export and SEZ branches may zero the tax.
            var baseRates   = BuildRateSplits(voucher, ctx.IsInterState,
                                              billedRates[voucher.Id]);
            // The billed buyer name is preferred, then the ledger name, then an empty string.
            var partyName = voucher.BuyerName ?? ctx.Party?.Name ?? "";

            // Nil-rated totals: tax-free lines (rate 0).
            if (!ctx.IsExport && !ctx.IsSez)
            {
                // Export and SEZ supplies are excluded from nil-rated totals. Only the 0% splits
                // count.
                var taxableFreeAmt = baseRates
                    .Where(s => s.RatePercent == 0.00m)
                    .Sum(s => s.TaxableValue);
                if (taxableFreeAmt != 0)
                {
                    // Example: an inter-state voucher to an unregistered party gives the key
                    // "INTRB2C". Credit notes subtract from the same key.
                    var buyerBucket = $"{(ctx.IsInterState ? "INTR" : "INTRA")}{(ctx.IsRegistered ? "B2B" : "B2C")}";
                    nilTotals[buyerBucket] += isCreditNote ? -taxableFreeAmt : taxableFreeAmt;
                }
            }
            // Credit notes: registered parties go to CDNR, export parties to CDNUR as EXPWP or
            // EXPWOP, unregistered inter-state notes above the B2CL limit to CDNUR as B2CL, and
            // all others reduce B2CS.
            if (isCreditNote)
            {
                if (ctx.IsRegistered)
                {
                    // SEZ/deemed-export notes follow the invoice's own convention.
                    var cRateSplits = baseRates;
                    // Regular notes keep "R". Deemed export takes "DE" with tax kept. SEZ notes
                    // become SEWP or SEWOP depending on whether the note value includes the tax.
                    var cSp = "R";
                    if (ctx.IsSez || ctx.IsDeemed)
                    {
                        if (ctx.IsDeemed)
                            cSp = "DE";
                        else
                        {
                            // Uses the same test as SEZ invoices, so a note and its invoice are
                            // likely to agree on with or without payment.
                            var credTax = InferWithPayment(baseRates, ctx.InvoiceValue);
                            cSp = credTax ? "SEWP" : "SEWOP";
                            if (!credTax) cRateSplits = WithoutTax(baseRates);
                        }
                    }
                    cdnr.Add(new Gstr1CdnrNoteDto(voucher.Id, ctx.Gstin, partyName,
                        voucher.VoucherNumber, voucher.VoucherDate, "Credit Note",
                        ctx.InvoiceValue, ctx.State, ctx.StateCode, ctx.IsInterState, cRateSplits, cSp));
                }
                else if (ctx.IsExport)
                {
                    // An export note without payment is reported with zero tax but its full
                    // taxable value.
                    var exportedTax = InferWithPayment(baseRates, ctx.InvoiceValue);
                    cdnur.Add(new Gstr1CdnurNoteDto(voucher.Id, voucher.VoucherNumber,
                        voucher.VoucherDate, "Credit Note", ctx.InvoiceValue,
                        ctx.State, ctx.StateCode,
                        exportedTax ? baseRates : WithoutTax(baseRates),
                        exportedTax ? "EXPWP" : "EXPWOP"));
                }
                else if (ctx.IsInterState && ctx.InvoiceValue > B2clLimitFor(voucher.VoucherDate))
                {
                    // Uses the B2CL limit for the note's own date, not the date of the original
                    // invoice.
                    cdnur.Add(new Gstr1CdnurNoteDto(voucher.Id, voucher.VoucherNumber,
                        voucher.VoucherDate, "Credit Note", ctx.InvoiceValue,
                        ctx.State, ctx.StateCode, baseRates, "B2CL"));
                }
                else
                {
                    // A negative sign reduces the state-and-rate totals built from invoices in the
                    // same period.
                    AccumulateB2cs(b2cs, ctx.State, ctx.StateCode, ctx.IsInterState, baseRates, sign: -1);
                }
            }
            else if (ctx.IsExport || ctx.IsSez)
            {
                // SEZ and export vouchers always go to the export table; with/without payment
                // is inferred from the tax share of the invoice value.
                var rowWp = InferWithPayment(baseRates, ctx.InvoiceValue);
                // This branch is checked before IsRegistered, so a SEZ party with a GSTIN lands
                // here rather than in B2B. Only SEZ rows carry the recipient GSTIN, and export
                // rows pass null.
                exp.Add(new Gstr1ExportOrSezInvoiceDto(voucher.Id, voucher.VoucherNumber,
                    voucher.VoucherDate,
                    ctx.IsSez ? "SEZ" : "Export", rowWp,
                    ctx.InvoiceValue,
                    rowWp ? baseRates : WithoutTax(baseRates),
                    ctx.IsSez ? ctx.Gstin : null,
                    ctx.StateCode));
            }
            else if (ctx.IsRegistered)
            {
                // Registered, non-SEZ, non-export invoices. Deemed exports are flagged "DE" but
                // keep their tax.
                b2b.Add(new Gstr1B2BInvoiceDto(
                    voucher.Id, ctx.Gstin, partyName,
                    voucher.VoucherNumber, voucher.VoucherDate, ctx.InvoiceValue,
                    ctx.State, ctx.StateCode, ctx.IsInterState, baseRates,
                    InvoiceType: ctx.IsDeemed ? "DE" : "R"));
            }
            else if (ctx.IsInterState && ctx.InvoiceValue > B2clLimitFor(voucher.VoucherDate))
            {
                // Reached only by unregistered inter-state invoices above the dated limit.
                b2cl.Add(new Gstr1B2clInvoiceDto(voucher.Id, voucher.VoucherNumber,
                    voucher.VoucherDate, ctx.InvoiceValue, ctx.State, ctx.StateCode, baseRates));
            }
            else
            {
                // Everything else, intra-state or at or below the limit, is summed into B2CS.
                AccumulateB2cs(b2cs, ctx.State, ctx.StateCode, ctx.IsInterState, baseRates, sign: 1);
            }
        }

        // Data-quality exceptions per in-scope voucher - the problems the portal rejects at file time.
        var exceptions = new List<Gstr1ExceptionDto>();
        // Voucher-number collisions (portal compares case-insensitively after stripping
        // characters it doesn't allow), invoices and credit notes apart.
        var dupDocKeys = invoices
            .GroupBy(DocKey)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet();

        // One query serves the suggestions for every voucher's exception entry below.
        var suggestedHsn = await SuggestHsnCodesAsync(request.CompanyId, invoices, cancellationToken);

        // Second pass: the flags set here feed the suggested-correction record, and the issue
        // texts are shown to the user. A voucher without issues produces no exception.
        foreach (var voucher in invoices)
        {
            var ctx = contexts[voucher.Id];
            var issues = new List<string>();
            var stateMissing = false;
            var stateMismatch = false;
            var gstinInvalid = false;
            var amountMismatch = false;
            var docNumberUnsafe = false;
            string? gstinFromState = null;
            string? suggestedGstin = null;

            // Uses the same blank-HSN test as SuggestHsnCodesAsync, so every flagged item can
            // carry a suggestion.
            var missingHsnStockItemIds = voucher.ItemLines
                .Where(il => il.StockItem != null && string.IsNullOrWhiteSpace(il.StockItem.HsnCode))
                .Select(il => il.StockItem!.Id).Distinct().ToList();
            if (missingHsnStockItemIds.Count > 0)
            {
                // Names are deduplicated, so an item used on several lines is listed once.
                var missingItems = voucher.ItemLines
                    .Where(il => missingHsnStockItemIds.Contains(il.StockItemId))
                    .Select(il => il.StockItem!.Name).Distinct();
                issues.Add($"Missing HSN code: {string.Join(", ", missingItems)}");
            }

            // A missing state is an issue only for non-export parties. A state code derived from
            // the GSTIN alone is enough to suppress it.
            if (string.IsNullOrWhiteSpace(ctx.State) && ctx.StateCode == null && !ctx.IsExport)
            {
                stateMissing = true;
                issues.Add("Party has no State set (needed for Place of Supply / tax split) - open the invoice and set Billing to State");
            }

            if (ctx.Gstin != null && !ctx.IsExport)
            {
                // The format check is skipped when the ledger is explicitly marked Unregistered.
                // With no ledger at all, the check still runs.
                if ((ctx.Party == null || ctx.Party.GstRegistrationType != GstRegistrationType.Unregistered)
                    && !GstStateCodes.IsValidGstinFormat(ctx.Gstin))
                {
                    gstinInvalid = true;
                    // A suggestion is offered only when removing non-alphanumeric characters
                    // actually changes the GSTIN and the result passes the format check, for
                    // example when it contains a stray space or hyphen.
                    var stripped = new string(ctx.Gstin.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
                    if (!string.Equals(stripped, ctx.Gstin, StringComparison.Ordinal)
                        && GstStateCodes.IsValidGstinFormat(stripped))
                        suggestedGstin = stripped;
                    issues.Add($"Invalid GSTIN '{ctx.Gstin}': Must be 15-character statutory GSTIN (e.g. 27AAAAA0000A1Z5) to prevent portal rejection.");
                }
            }

            // A supply to your OWN GSTIN is an error on the portal (self-supply isn't GST).
            if (ctx.Gstin != null && companyGstin != null
                && string.Equals(ctx.Gstin, companyGstin, StringComparison.Ordinal))
            {
                // Both sides are compared ordinally, and the party GSTIN was upper-cased in
                // AnalyzeParty.
                issues.Add("Buyer GSTIN is the same as your own GSTIN - the portal rejects a supply to yourself.");
            }

            if (ctx.Gstin != null && ctx.Gstin.Length >= 2 && !string.IsNullOrWhiteSpace(ctx.StateCode) && !ctx.IsExport)
            {
                // When the state code was itself taken from the GSTIN, the prefix always agrees
                // with it, so this only fires when the state name resolved to a different code.
                var gstinPrefix = ctx.Gstin[..2];
                if (char.IsDigit(gstinPrefix[0]) && char.IsDigit(gstinPrefix[1])
                    && !string.Equals(gstinPrefix, ctx.StateCode, StringComparison.OrdinalIgnoreCase))
                {
                    stateMismatch = true;
                    // The suggested state is the name for the GSTIN's own code. It is null when
                    // the lookup fails.
                    gstinFromState = GstStateCodes.TryGetStateName(gstinPrefix);
                    issues.Add($"State mismatch: Buyer GSTIN state '{gstinPrefix}' differs from Place of Supply '{ctx.StateCode}'. Verify buyer address to avoid portal rejection.");
                }
            }

            // A SEZ party without a GSTIN is not registered, so it cannot carry the recipient
            // GSTIN that the SEZ row needs.
            if (ctx.IsSez && ctx.Gstin == null)
                issues.Add("SEZ party has no GSTIN - SEZ supplies are reported against the recipient's GSTIN. This invoice is left out of the JSON until it is set.");

            // Document numbers the portal won't accept as they stand.
            if (!GstPortalExportConverter.IsPortalSafeDocNumber(voucher.VoucherNumber))
            {
                // The message shows the corrected number that the export will use, computed by the
                // same sanitiser used for duplicate keys.
                docNumberUnsafe = true;
                issues.Add($"Document number '{voucher.VoucherNumber}' is not portal-safe (max 16 characters; letters, digits, '/' and '-' only; cannot start with 0, '-' or '/'). The JSON export will auto-correct it to '{GstPortalExportConverter.SanitizeDocNum(voucher.VoucherNumber)}'.");
            }

            // Checks the billed rates actually used per line, not the item master rates.
            var ratePercentsInVoucher = voucher.ItemLines
                .Select(il => billedRates[voucher.Id].RateOf(il))
                .Distinct()
                .Where(r => !PortalRates.Contains(r))
                .ToList();
            if (ratePercentsInVoucher.Count > 0)
                issues.Add($"GST rate(s) {string.Join(", ", ratePercentsInVoucher.Select(r => $"{r:0.##}%"))} are not valid GST portal slabs.");

            // Amount mismatch: Header total vs sum of items
            if (voucher.ItemLines.Count > 0 && !ctx.IsExport && !ctx.IsSez)
            {
                // Rebuilds the gross value line by line at the billed rate. Example: 10,000 at 18%
                // gives 11,800. An invoice value of 11,805 differs by 5, which is more than 2.00,
                // so it is flagged. Export and SEZ vouchers are skipped because their value may
                // exclude tax.
                var itemSum = voucher.ItemLines.Sum(il => il.Amount + il.Amount * billedRates[voucher.Id].RateOf(il) / 100.0m);
                if (Math.Abs(ctx.InvoiceValue - itemSum) > 2.00m)
                {
                    amountMismatch = true;
                    issues.Add($"Amount mismatch: Invoice total (₹{ctx.InvoiceValue:N2}) differs from item taxable+tax sum (₹{itemSum:N2}) by > ₹2.00. Portals reject under Rule RET11413.");
                }
            }

            // The billed-rate case is only reported, not flagged as a mismatch. Its message quotes
            // the first item line's billed rate and that item's master rate.
            var inferred = billedRates[voucher.Id];
            if (inferred.UsedBilledRate)
            {
                issues.Add($"Billed at {inferred.RateOf(voucher.ItemLines.First()):0.##}% (the tax on the invoice), but the item master now says {voucher.ItemLines.First().StockItem?.GstRatePercent ?? 0m:0.##}% - reported at the billed rate, as in the books. Check the item's GST rate for new bills.");
            }
            else if (inferred.Mismatch != 0m)
            {
                // A non-zero gap between booked tax and tax at the master rates sets the same
                // amount-mismatch flag as the total check.
                amountMismatch = true;
                issues.Add($"Tax booked on the invoice (₹{inferred.BookedTax:N2}) differs from the tax at the items' GST rates (₹{inferred.MasterTax:N2}) by ₹{Math.Abs(inferred.Mismatch):N2} - an item's rate was changed after billing, or the tax was edited. Open the invoice and correct it (or the items' rates) before filing.");
            }

            // Reuses DocKey, so a sanitised, case-folded collision is flagged on every voucher
            // that shares the key.
            if (dupDocKeys.Contains(DocKey(voucher)))
            {
                issues.Add($"Document number '{voucher.VoucherNumber}' is used by another {(voucher.VoucherType.Category == VoucherCategory.CreditNote ? "credit note" : "invoice")} in this return " +
                           "(the portal treats numbers without regard to case and after removing characters it does not allow). Renumber one of them.");
            }

            // Corrections are built only for vouchers with at least one issue.
            if (issues.Count > 0)
            {
                // One-click correctors for the standard issues, against this voucher's own items.
                var fixItems = voucher.ItemLines
                    .Where(il => il.StockItem != null)
                    .Select(il => il.StockItem!).DistinctBy(s => s.Id)
                    .Select(s => new { Item = s, NeedsHsn = string.IsNullOrWhiteSpace(s.HsnCode), InvalidRate = !PortalRates.Contains(s.GstRatePercent ?? 0m) })
                    .Where(x => x.NeedsHsn || x.InvalidRate)
                    .Select(x => new Gstr1ItemFixDto(x.Item.Id, x.Item.Name, x.Item.HsnCode, x.Item.GstRatePercent,
                        x.NeedsHsn, x.InvalidRate,
                        x.NeedsHsn && suggestedHsn.TryGetValue(x.Item.Id, out var sug) ? sug : null))
                    .ToList();
                // Party ledger Id and Name are null when no ledger was found. An empty state is
                // passed as null so the screen can tell "none" apart from a value.
                var fix = new Gstr1ExceptionFixDto(
                    PartyLedgerId: ctx.Party?.Id,
                    PartyLedgerName: ctx.Party?.Name,
                    CurrentState: string.IsNullOrWhiteSpace(ctx.State) ? null : ctx.State,
                    CurrentGstin: ctx.Gstin,
                    NeedsState: stateMissing,
                    StateMismatch: stateMismatch,
                    InvalidGstin: gstinInvalid,
                    SuggestedState: gstinFromState,
                    SuggestedGstin: suggestedGstin,
                    AmountMismatch: amountMismatch,
                    DocNumberAutoCorrected: docNumberUnsafe,
                    Items: fixItems);
                // Missing-HSN item ids travel alongside the suggested corrections, and exceptions
                // are ordered by date and number at the end.
                exceptions.Add(new Gstr1ExceptionDto(
                    voucher.Id, voucher.VoucherNumber, voucher.VoucherDate,
                    voucher.BuyerName ?? ctx.Party?.Name ?? "",
                    issues, missingHsnStockItemIds, fix));
            }
        }

        // Zero-taxable rows are dropped. The state code is looked up again from the state string,
        // so it is null when that string is itself a code or an unknown name.
        var b2csLines = b2cs
                          .Where(kv => kv.Value.TaxableValue != 0) // keep negatives (signed credit-note totals are valid)
                          .OrderBy(kv => kv.Key.State).ThenBy(kv => kv.Key.Rate)
                          .Select(kv => new Gstr1B2csLineDto(
                                         kv.Key.State, GstStateCodes.TryGetCode(kv.Key.State), kv.Value.IsInterState,
                                         kv.Key.Rate, kv.Value.TaxableValue,
                                         kv.Value.Igst, kv.Value.Cgst, kv.Value.Sgst))
                          .ToList();

        // ---- Document-issue summary (Table 13) --------------------------------
        // Per voucher type: first and last number, count and cancelled count. Document type
        // numbers follow the return: 1 = invoices for outward supply, 4 = debit notes, 5 = credit notes.
        var docSummary = vouchers
            .Where(v => (v.Status == VoucherStatus.Posted || v.Status == VoucherStatus.Cancelled)
                     && v.VoucherType.Category != VoucherCategory.SalesOrder)
            .GroupBy(v => (Name: v.VoucherType.Name,
                           DocNum: v.VoucherType.Category == VoucherCategory.CreditNote ? 5
                                 : v.VoucherType.Category == VoucherCategory.DebitNote ? 4 : 1))
            .Select(g =>
            {
                // Natural ordering keeps numbers such as 9 and 10 in numeric order when picking
                // the first and last document.
                var items = g.OrderBy(v => v.VoucherNumber, NaturalStringComparer.Instance)
                    .ToList();
                // The count includes cancelled vouchers, with the cancelled count reported
                // separately. Sales orders never reach this summary.
                return new Gstr1DocSummaryLineDto(
                    g.Key.Name,
                    items.FirstOrDefault()?.VoucherNumber,
                    items.LastOrDefault()?.VoucherNumber,
                    items.Count,
                    items.Count(v => v.Status == VoucherStatus.Cancelled),
                    g.Key.DocNum);
            })
            .OrderBy(d => d.DocNum).ThenBy(d => d.VoucherTypeName)
            .ToList();

        // Every reported rate split, credit notes negative.
        var allRateSplits = b2b.SelectMany(i => i.RateSplits)
            .Concat(b2cl.SelectMany(i => i.RateSplits))
            .Concat(b2csLines.Select(l => new GstRateSplitDto(l.RatePercent, l.TaxableValue, l.IgstAmount, l.CgstAmount, l.SgstAmount)))
            .Concat(cdnr.SelectMany(n => SignedSplits(n.NoteType, n.RateSplits)))
            .Concat(cdnur.SelectMany(n => SignedSplits(n.NoteType, n.RateSplits)))
            .Concat(exp.SelectMany(e => e.RateSplits))
            .ToList();

        // Unlike nilTotals, this sum includes 0% export and SEZ splits, and credit notes subtract.
        var nilRated = allRateSplits.Where(s => s.RatePercent == 0.00m).Sum(s => s.TaxableValue);

        // Tax rolled up by HSN code + rate + UQC: one table over all vouchers, and one each for
        // registered (B2B) and unregistered (B2C) parties.
        var docHsn = new Dictionary<(string Hsn, decimal Rate, string Uqc), Gstr1HsnAccumulator>();
        // Rows for registered parties. Export parties are not registered, so their lines go to the
        // unregistered table.
        var b2bHsn = new Dictionary<(string Hsn, decimal Rate, string Uqc), Gstr1HsnAccumulator>();
        var b2cHsn = new Dictionary<(string Hsn, decimal Rate, string Uqc), Gstr1HsnAccumulator>();
        var uqcFlag = false;

        // Third pass: every item line is added to the all-voucher HSN table and to the registered
        // or unregistered table.
        foreach (var voucher in invoices)
        {
            var ctx = contexts[voucher.Id];
            // Credit notes reduce quantity, taxable value and tax.
            var sign = voucher.VoucherType.Category == VoucherCategory.CreditNote ? -1m : 1m;
            // Recomputed with the same rates and inter-state flag as the first pass, so the
            // with-payment test gives the same answer.
            var voucherSplits = BuildRateSplits(voucher, ctx.IsInterState, billedRates[voucher.Id]);
            // SEZ/export vouchers carry tax in the HSN rows only when supplied with payment.
            var hsnWithPayment = (!ctx.IsExport && !ctx.IsSez)
                || InferWithPayment(voucherSplits, ctx.InvoiceValue);
            // The target table is chosen per voucher by registration, so all of a voucher's lines
            // land in the same table.
            var target = ctx.IsRegistered ? b2bHsn : b2cHsn;

            foreach (var il in voucher.ItemLines)
            {
                // Lines without an HSN are pooled under "999999", which ToHsnLines excludes from
                // the service treatment.
                var hsn  = string.IsNullOrWhiteSpace(il.StockItem?.HsnCode) ? "999999" : il.StockItem!.HsnCode.Trim();
                var rate = billedRates[voucher.Id].RateOf(il);
                // A line without a unit is counted as "NOS" before the UQC mapping.
                var rawUnit = il.StockItem?.Unit?.Symbol ?? "NOS";
                var uqc = GstUqcCodes.GetUqc(rawUnit, out uqcFlag);
                var desc = il.StockItem?.Name ?? "Item";

                var hsnKey  = (hsn, rate, uqc);
                // Example: a credit-note line of 500 at 12% intra-state gives taxable -500, tax
                // -60, CGST -30 and SGST -30.
                var taxable = il.Amount * sign;
                var totalTax = hsnWithPayment ? taxable * rate / 100m : 0m;
                var qty = il.Quantity * sign;

                // The accumulator is a class stored by reference, so each += below updates the
                // dictionary entry directly.
                foreach (var bucket in new[] { docHsn, target })
                {
                    if (!bucket.TryGetValue(hsnKey, out var acc))
                    {
                        // Description and unit come from the first line seen for a key. Later
                        // lines with the same HSN, rate and UQC only add amounts.
                        acc = new Gstr1HsnAccumulator { HsnCode = hsn, Description = desc, UnitSymbol = rawUnit, Uqc = uqc, RatePercent = rate };
                        bucket[hsnKey] = acc;
                    }

                    acc.Quantity += qty;
                    acc.TaxableValue += taxable;
                    // Inter-state tax goes wholly to IGST. Intra-state tax is halved, as in
                    // BuildRateSplits.
                    if (ctx.IsInterState)
                    {
                        acc.IgstAmount += totalTax;
                    }
                    else
                    {
                        acc.CgstAmount += totalTax / 2m;
                        acc.SgstAmount += totalTax / 2m;
                    }
                }
            }
        }

        // Rows are dropped only when both taxable value and quantity are zero, so a row whose
        // credit notes cancel its invoices disappears. Rows are ordered by HSN code (ordinal) and
        // then by rate.
        List<Gstr1HsnLineDto> ToHsnLines(Dictionary<(string Hsn, decimal Rate, string Uqc), Gstr1HsnAccumulator> src)
            => src.Values.Where(h => h.TaxableValue != 0 || h.Quantity != 0)
                  .OrderBy(h => h.HsnCode, StringComparer.Ordinal)
                  .ThenBy(h => h.RatePercent)
                  .Select(h =>
                  {
                      // Services (HSN 99xxxx) are reported without quantity or UQC.
                      var isService = h.HsnCode.StartsWith("99", StringComparison.Ordinal) && h.HsnCode != "999999";
                      // Total value is taxable value plus all three taxes. Cess is always reported
                      // as zero.
                      return new Gstr1HsnLineDto(
                          HsnCode: h.HsnCode,
                          Description: h.Description,
                          UnitSymbol: h.UnitSymbol,
                          Uqc: isService ? "NA" : h.Uqc,
                          Quantity: isService ? 0 : h.Quantity,
                          TotalValue: h.TaxableValue + h.IgstAmount + h.CgstAmount + h.SgstAmount,
                          TaxableValue: h.TaxableValue,
                          RatePercent: h.RatePercent,
                          IgstAmount: h.IgstAmount,
                          CgstAmount: h.CgstAmount,
                          SgstAmount: h.SgstAmount,
                          CessAmount: 0);
                  })
                  .ToList();

        // ---- Nil-rated supply lines (JSON: nil.inv[]) --------------------------
        var nilSupply = nilTotals
            .Where(kv => kv.Value != 0)
            .Select(kv => new Gstr1NilSupplyLineDto(kv.Key, kv.Value, 0, 0))
            .ToList();

        // Return totals sum every reported split with credit notes negative. The invoice count
        // covers only B2B and B2CL rows.
        return new Gstr1Dto(
            request.CompanyId, request.FromDate, request.ToDate, scope.Gstin,
            b2b, b2cl, b2csLines, cdnr,
            docSummary,
            allRateSplits.Sum(s => s.TaxableValue),
            allRateSplits.Sum(s => s.IgstAmount + s.CgstAmount + s.SgstAmount),
            b2b.Count + b2cl.Count,
            exceptions.OrderBy(e => e.VoucherDate).ThenBy(e => e.VoucherNumber).ToList(),
            cdnur, exp,
            nilRated,
            ToHsnLines(docHsn),
            ToHsnLines(b2bHsn),
            ToHsnLines(b2cHsn),
            nilSupply);
    }

    /// <summary>
    /// Aggregates splits by state string and rate. stateCode is not used here because the line DTO
    /// looks it up again.
    /// </summary>
    private static void AccumulateB2cs(
        Dictionary<(string State, decimal Rate), Gstr1B2csAccumulator> byKey,
        string state, string? stateCode, bool isInterState,
        IReadOnlyList<GstRateSplitDto> rateSplits, decimal sign)
    {
        foreach (var split in rateSplits)
        {
            var key = (state, split.RatePercent);
            if (!byKey.TryGetValue(key, out var acc))
                acc = new Gstr1B2csAccumulator { IsInterState = isInterState };
            acc.TaxableValue += split.TaxableValue * sign;
            acc.Igst += split.IgstAmount * sign;
            acc.Cgst += split.CgstAmount * sign;
            acc.Sgst += split.SgstAmount * sign;
            // The accumulator is a struct, so TryGetValue hands back a copy. Without this
            // write-back the sums would be lost.
            byKey[key] = acc;
        }
    }

    // The most frequent non-empty code; ties go to the lowest code.
    internal static string? MostCommonCode(IEnumerable<string> codes)
        => codes.Select(c => c.Trim())
            .Where(c => c.Length > 0)
            .GroupBy(c => c)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key)
            .FirstOrDefault();

    // Duplicate-number key: invoices and credit notes apart, the number as the portal compares it.
    internal static (bool IsCreditNote, string Number) DocKey(Voucher v)
        => (v.VoucherType.Category == VoucherCategory.CreditNote,
            GstPortalExportConverter.SanitizeDocNum(v.VoucherNumber).ToUpperInvariant());

    // Credit-note splits count negative in the return totals.
    internal static IEnumerable<GstRateSplitDto> SignedSplits(string noteType, IReadOnlyList<GstRateSplitDto> splits)
    {
        // Every note built in Handle uses the type "Credit Note", so all CDNR and CDNUR splits are
        // negated.
        var sign = noteType == "Credit Note" ? -1m : 1m;
        return splits.Select(s => s with
        {
            TaxableValue = s.TaxableValue * sign,
            IgstAmount = s.IgstAmount * sign,
            CgstAmount = s.CgstAmount * sign,
            SgstAmount = s.SgstAmount * sign
        });
    }

    /// <summary>
    /// Resolved GST state for one sales voucher: which party, its GSTIN/state, and which
    /// GSTR-1 bucket the supply lands in.
    /// </summary>
    internal sealed record VoucherContext(
        Ledger? Party, string? Gstin, string State, string? StateCode,
        bool IsRegistered, bool IsExport, bool IsSez, bool IsDeemed, bool IsInterState,
        decimal InvoiceValue);

    /// <summary>
    /// Party-level GST position from the <c>AnalyzeParty</c> rules.
    /// </summary>
    internal sealed record PartyGstPosition(
        string? Gstin, string State, string? StateCode,
        bool IsRegistered, bool IsExport, bool IsSez, bool IsDeemed, bool IsInterState);

    /// <summary>
    /// Mutable per-key totals for one HSN, rate and UQC row.
    /// </summary>
    private class Gstr1HsnAccumulator
    {
        public string HsnCode { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string UnitSymbol { get; set; } = string.Empty;
        public string Uqc { get; set; } = string.Empty;
        public decimal Quantity { get; set; }
        public decimal TaxableValue { get; set; }
        public decimal RatePercent { get; set; }
        public decimal IgstAmount { get; set; }
        public decimal CgstAmount { get; set; }
        public decimal SgstAmount { get; set; }
    }

    /// <summary>
    /// A value type, which is why AccumulateB2cs must store it back after each update.
    /// </summary>
    private struct Gstr1B2csAccumulator
    {
        public bool IsInterState;
        public decimal TaxableValue;
        public decimal Igst;
        public decimal Cgst;
        public decimal Sgst;
    }
}
