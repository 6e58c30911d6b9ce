using System.Text.RegularExpressions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.TallyImport.Commands;

/// <summary>
/// Compares the closing stock Tally reports (its "Stock Summary" export) with ConnectERP's
/// own stock position as of the same date, item against item.
///
/// Tally's rows are matched to ConnectERP's stock items by their Tally GUID, falling back to
/// a whitespace-normalised case-insensitive name match for masters not yet synced from Tally.
/// A value mismatch is checked against every ConnectERP costing method, so the report can
/// say which methods would reproduce Tally's figure.
///
/// Items that only exist in Tally are reported, not created. Optionally, when
/// <see cref="AuditTallyStockCommand.Apply"/> is set, Tally's closing stock VALUE is stored
/// on the company's stock-in-hand ledger as a <see cref="LedgerStockValueEntry"/> as of the
/// report date, so the Balance Sheet and Profit &amp; Loss use Tally's figure.
/// </summary>
public class AuditTallyStockCommandHandler : IRequestHandler<AuditTallyStockCommand, TallyStockAuditDto>
{
    /// <summary>How many mismatched items the report returns, largest value gap first.</summary>
    private const int MaxItemsReported = 300;
    private readonly IApplicationDbContext _db;
    private readonly ILogger<AuditTallyStockCommandHandler> _logger;

    /// <summary>
    /// How far apart Tally's and ConnectERP's closing quantities may be before the item is
    /// reported as a quantity difference.
    /// </summary>
    private const decimal QuantityTolerance = 0.0005m;

    /// <summary>Money tolerance for reporting a value difference.</summary>
    private const decimal ValueTolerance = 0.02m;

    public AuditTallyStockCommandHandler(IApplicationDbContext db, ILogger<AuditTallyStockCommandHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>Whitespace-normalised item name used for the fallback match.</summary>
    private static string Norm(string? name) =>
        Regex.Replace((name ?? "").Trim(), @"\s+", " ");

    public async Task<TallyStockAuditDto> Handle(AuditTallyStockCommand request, CancellationToken ct)
    {
        var cid = request.CompanyId;
        var asOf = request.AsOfDate;

        // 1. Parse the uploaded Stock Summary export.
        IReadOnlyList<ParsedTallyStockClosing> parsedClosings;
        try
        {
            await using var stream = File.OpenRead(request.FilePath);
            parsedClosings = TallyXmlParser.ParseStockClosing(stream);
        }
        catch (Exception ex)
        {
            var errors = new Dictionary<string, string[]>
            {
                ["File"] = [$"Could not parse the uploaded file as a Tally stock export: {ex.Message}"],
            };
            throw new ValidationAppException(errors);
        }

        // 2. Our stock items, scoped by company.
        var ourItems = await _db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == cid)
            .Select(s => new
            {
                s.Id,
                s.Name,
                s.TallyGuid,
                s.CostingMethod,
                Unit = s.Unit == null ? null : s.Unit.Symbol,
            })
            .ToListAsync(ct);

        // The company's costing method: resolves the method of an item set to "Use Default".
        var defaultMethod = await _db.Companies.AsNoTracking()
            .Where(c => c.Id == cid).Select(c => c.StockCostingMethod).FirstOrDefaultAsync(ct);

        // An empty export returns early with the 'compared' flag false and before any closing is
        // calculated, so nothing is stored even when Apply is set.
        if (parsedClosings.Count == 0)
        {
            return new TallyStockAuditDto(
                asOf, false, 0, ourItems.Count, 0, 0, 0, 0m, 0m, 0m, false,
                "Tally's answer contained no stock items, so nothing was compared.",
                []);
        }

        // ConnectERP's own closing per item, via the calculator the Balance Sheet and P&L run on.
        var ourClosing = await StockValuationCalculator.GetItemClosingAsOfAsync(_db, cid, asOf, ct);
        // Only items that carry a Tally GUID are indexed here. Duplicate GUIDs or duplicate
        // normalised names keep the first item in list order, so the others can only show up as
        // OnlyInErp.
        var ourByGuid = ourItems
            .Where(i => !string.IsNullOrWhiteSpace(i.TallyGuid))
            .GroupBy(i => i.TallyGuid!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var ourByName = ourItems
            .GroupBy(i => Norm(i.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var matchedErpIds = new HashSet<Guid>();
        var mismatches = new List<TallyStockMismatchDto>();
        decimal tallyTotal = 0;
        decimal matchedErpValue = 0;
        int quantityMismatches = 0, valueMismatches = 0;
        // Which value mismatches to check under the other costing methods.
        var costingCheck = new List<(int Index, Guid ItemId, decimal TallyValue)>();

        foreach (var row in parsedClosings)
        {
            // Match by the trimmed Tally GUID first (case-insensitive), then fall back to the
            // normalised name; an item found by neither stays null and is handled as missing in
            // ConnectERP.
            var item = (row.TallyGuid != null && ourByGuid.TryGetValue(row.TallyGuid.Trim(), out var byGuid) ? byGuid : null)
                       ?? (ourByName.TryGetValue(Norm(row.Name), out var byName) ? byName : null);
            // Tally's value is taken as a magnitude for the totals and comparisons, while the
            // negative-stock row below still reports the signed row.Value.
            var tallyValue = Math.Abs(row.Value);
            var tallyQty = row.Quantity;

            // Negative closing stock in Tally is reported on its own and kept out of the totals.
            if (tallyQty < 0m)
            {
                var negativeErpQty = item != null && ourClosing.TryGetValue(item.Id, out var ec) ? ec.Quantity : 0m;
                // Marking the item as matched keeps it from being reported a second time as
                // OnlyInErp in the loop further down.
                if (item != null) matchedErpIds.Add(item.Id);
                mismatches.Add(new TallyStockMismatchDto(
                    row.Name, row.Unit, tallyQty, negativeErpQty, row.Value, 0m, "NegativeInTally",
                    "Tally shows negative stock for this item (more issued than received). " +
                    "Its value is not part of the totals; correct the stock in Tally."));
                continue;
            }

            tallyTotal += tallyValue;

            if (item is null)
            {
                // Only worth reporting when there is genuinely something missing on our
                // side; an item Tally also reports with zero stock is not actionable.
                if (tallyQty != 0m || tallyValue != 0m)
                {
                    quantityMismatches++;
                    mismatches.Add(new TallyStockMismatchDto(
                        row.Name, row.Unit, tallyQty, 0m, tallyValue, 0m, "MissingInErp",
                        "Tally has stock of this item but ConnectERP has no such stock item. " +
                        "Run a masters sync."));
                }
                continue;
            }

            matchedErpIds.Add(item.Id);
            decimal erpQty = 0m;
            decimal erpValue = 0m;
            if (ourClosing.TryGetValue(item.Id, out var clos))
            {
                erpQty = clos.Quantity;
                erpValue = clos.Value;
            }
            // Round each item to two places before summing, so the ConnectERP total adds up the
            // same figures the report shows per item.
            var rounded = Math.Round(erpValue, 2, MidpointRounding.AwayFromZero);
            matchedErpValue += rounded;

            // The quantity check runs only when the parser marked the row's quantity as exact.
            // When the quantity differs, the item counts as a quantity mismatch and is not checked
            // for value as well.
            if (row.QuantityExact
                && Math.Abs(tallyQty - erpQty) > QuantityTolerance)
            {
                quantityMismatches++;
                mismatches.Add(new TallyStockMismatchDto(
                    row.Name, row.Unit ?? item.Unit, tallyQty, erpQty, tallyValue, rounded,
                    "QuantityDiffers",
                    $"Closing quantity differs by {tallyQty - erpQty:N3}: a stock movement is missing or extra in ConnectERP, or the opening quantity differs. " +
                    "Run a full sync and check this item's vouchers."));
            }
            else if (Math.Abs(tallyValue - rounded) > ValueTolerance)
            {
                valueMismatches++;
                var erpMethodName = StockCostingMethodInfo.DisplayName(
                    StockCostingEngine.Resolve(item.CostingMethod, defaultMethod));
                // Store the index the mismatch is about to take, so the costing-method hint can
                // later replace that exact entry in place; this must come before the Add.
                costingCheck.Add((mismatches.Count, item.Id, tallyValue));
                mismatches.Add(new TallyStockMismatchDto(
                    row.Name, row.Unit ?? item.Unit, tallyQty, erpQty, tallyValue, rounded,
                    "ValueDiffers",
                    $"Same quantity, value differs by {tallyValue - rounded:N2}: ConnectERP valued this item by '{erpMethodName}' but Tally uses its own " +
                    "costing method for it (FIFO, last purchase cost, standard cost, monthly average ...).",
                    CurrentMethod: erpMethodName,
                    MatchingMethods: []));
            }
        }

        // Which of ConnectERP's costing methods reproduce Tally's value for each value mismatch.
        if (costingCheck.Count > 0)
        {
            var closingPerMethod = await StockValuationCalculator.GetItemClosingForMethodsAsync(
                _db, cid, asOf, costingCheck.Select(c => c.ItemId).ToHashSet(), ct);
            foreach (var (index, itemId, tallyValue) in costingCheck)
            {
                if (!closingPerMethod.TryGetValue(itemId, out var values))
                {
                    // Items for which no per-method closing comes back keep their value-mismatch
                    // reason without a hint.
                    continue;
                }
                // The tolerance is the larger of 0.05 and 0.01% of Tally's value. For example,
                // 1,000 allows 0.10 and 200 allows 0.05. This is looser than ValueTolerance, so a
                // near match still names its method.
                var tolerance = Math.Max(0.05m, tallyValue * 0.0001m);
                // Each method gives a per-unit value, so it is taken over the item's closing quantity.
                var agreeing = StockCostingMethodInfo.All
                    .Where(m => values.TryGetValue(m, out var v)
                                && Math.Abs(Math.Round(v * mismatches[index].ErpQty, 2, MidpointRounding.AwayFromZero) - tallyValue) <= tolerance)
                    .Select(StockCostingMethodInfo.DisplayName)
                    .ToList();
                var current = mismatches[index];
                var hint = agreeing.Count > 0
                    ? $" Tally's figure matches: {string.Join(", ", agreeing)} - " +
                      "set this item's costing method to one of them (or sync the masters so Tally's method is imported)."
                    : " No ConnectERP costing method reproduces Tally's figure for this item - " +
                      "check its costing method and standard cost list in Tally, and that all its vouchers were synced.";
                // The DTO is replaced with a copy (record with-expression) and not changed in
                // place; the hint is appended to the existing reason.
                mismatches[index] = current with { Reason = current.Reason + hint, MatchingMethods = agreeing };
            }
        }

        // Items in ConnectERP with positive stock but absent from Tally's closing list.
        decimal erpOnlyValue = 0;
        foreach (var item in ourItems)
        {
            if (matchedErpIds.Contains(item.Id))
            {
                continue;
            }
            // Only positive ConnectERP stock is reported here; zero or negative closings for
            // unmatched items are ignored.
            if (!ourClosing.TryGetValue(item.Id, out var closing) || closing.Quantity <= 0)
            {
                continue;
            }
            var value = Math.Round(closing.Value, 2, MidpointRounding.AwayFromZero);
            erpOnlyValue += value;
            quantityMismatches++;
            mismatches.Add(new TallyStockMismatchDto(
                item.Name, item.Unit, 0m, closing.Quantity, 0m, value, "OnlyInErp",
                "ConnectERP holds stock of this item but Tally's stock list has no such item " +
                "(renamed or deleted in Tally, or entered in ConnectERP only)."));
        }

        var tallyTotalR = Math.Round(tallyTotal, 2, MidpointRounding.AwayFromZero);
        // The comparison total covers matched items plus ConnectERP-only stock, but never
        // negative-in-Tally items, which mirrors their exclusion from tallyTotal.
        var compareTotalR = Math.Round(matchedErpValue + erpOnlyValue, 2, MidpointRounding.AwayFromZero);
        bool stored = false;
        string? storeError = null;
        // This defaults to ConnectERP's own figure and becomes Tally's total only once the store
        // has been saved.
        decimal valueAppliedToBooks = compareTotalR;

        if (request.Apply)
        {
            try
            {
                var basis = await StockBasisResolver.ResolveAsync(_db, cid, ct);
                // Under the ledger basis, the reports read the ledger balance, so nothing is
                // stored and the reason is returned instead.
                if (basis.UseLedger)
                {
                    storeError = "This company's Balance Sheet and Profit & Loss take stock from the Stock-in-Hand " +
                                 "LEDGER balance (as Tally does for books that are not integrated with inventory), " +
                                 "so the Stock Summary value is not applied to them.";
                }
                else if (basis.StockLedgerIds.Count == 0)
                {
                    storeError = "No Stock-in-Hand ledger was found in ConnectERP, so Tally's closing stock " +
                                 "value could not be stored for the reports. Run a masters sync so the " +
                                 "Stock-in-Hand ledger exists.";
                }
                else
                {
                    var stockLedgers = await _db.Ledgers.AsNoTracking()
                        .Where(l => basis.StockLedgerIds.Contains(l.Id))
                        .Select(l => new { l.Id, l.Name })
                        .ToListAsync(ct);
                    // Prefer a ledger whose name the resolver recognises as the stock ledger;
                    // otherwise use the first one returned, whose order the query does not fix.
                    var target = stockLedgers.FirstOrDefault(l => StockBasisResolver.IsStockLedgerName(l.Name))
                                 ?? stockLedgers.FirstOrDefault();
                    if (target is not null)
                    {
                        // Earlier values stored from Tally on this ledger: those of other dates
                        // are replaced, the one of this date is updated.
                        var priorSyncEntries = await _db.LedgerStockValueEntries
                            .Where(e => e.CompanyId == cid && e.LedgerId == target.Id
                                        && e.Narration != null
                                        && e.Narration.StartsWith("[Tally sync]"))
                            .ToListAsync(ct);
                        // Removing the tagged entries of other dates leaves at most one
                        // Tally-sourced entry on this ledger.
                        foreach (var e in priorSyncEntries.Where(x => x.AsOfDate != asOf))
                        {
                            _db.LedgerStockValueEntries.Remove(e);
                        }

                        // The "[Tally sync]" prefix is what the query above uses to recognise
                        // these entries again, so it must stay at the start of the narration.
                        var narration = $"{"[Tally sync]"} Closing stock value as in Tally's Stock Summary on {asOf:dd-MMM-yyyy}";
                        var sameDate = priorSyncEntries.FirstOrDefault(p => p.AsOfDate == asOf);
                        if (sameDate is not null)
                        {
                            sameDate.Update(tallyTotalR, narration);
                        }
                        else if (!await _db.LedgerStockValueEntries.AnyAsync(
                                     e => e.LedgerId == target.Id && e.AsOfDate == asOf, ct))
                        {
                            _db.LedgerStockValueEntries.Add(
                                new LedgerStockValueEntry(cid, target.Id, asOf, tallyTotalR, narration));
                        }
                        else
                        {
                            storeError = "A stock value typed in by hand already exists for this date, so Tally's figure was not stored over it.";
                        }

                        // The removals of other dates are saved only together with a successful
                        // add or update. On the hand-typed conflict nothing is saved, so the
                        // earlier Tally entries stay.
                        if (storeError is null)
                        {
                            await _db.SaveChangesAsync(ct);
                            stored = true;
                            valueAppliedToBooks = tallyTotalR;
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The comparison still comes back; only the book update failed.
                _logger.LogWarning(ex, "Storing Tally's closing stock value for company {CompanyId} failed", cid);
                storeError = "Tally's closing stock value could not be stored: " + ex.Message;
            }
        }

        // Counts and totals cover every mismatch. Only the returned list is cut to the largest
        // value gaps, with ties broken by name.
        var topMismatches = mismatches
            .OrderByDescending(m => Math.Abs(m.TallyValue - m.ErpValue))
            .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
            .Take(MaxItemsReported)
            .ToList();

        return new TallyStockAuditDto(
            asOf, true, parsedClosings.Count, ourItems.Count, mismatches.Count,
            quantityMismatches, valueMismatches, tallyTotalR, compareTotalR, valueAppliedToBooks,
            stored, storeError, topMismatches);
    }
}
