using BranoRel.Application.Features.Reports.Dtos;

namespace BranoRel.Application.Features.Reports.Common;

// Immutable bundle of every input the per‑ledger GP/PL variance
// computation needs. Returned as a single record so loaders (the
// per‑company helper) and the test harness see a structured shape
// instead of a long parameter list — and so future input additions
// (vouchers, inventory postings, day book entries...) can land here
// without breaking *any* call site.
//
// Loaders populate every field that's relevant *today*; downstream
// role modules ignore the fields they don't yet need (for instance
// `LedgerSalesModule` reads only Movements + StandardPl + HeadLedgerMap
// + SalesByLedger + SalesWithoutLedger; the voucher-walk lands later
// and reads Movements, etc.). Empty collections are still valid — the
// role modules handle "no rows to walk" naturally — so a tenant with
// no GL postings in the lookback window simply produces no entries.
public sealed record GpPlVarianceInputs(
    // Slash‑filtered cost / sales ledger balances, each a signed delta
    // inside lookback. Same shape `GpPlVarianceAnalyzer.FilterToTrackedLedgers`
    // historically returned. Empty list is valid (no postings).
    IReadOnlyList<LedgerBalanceResult> Movements,

    // PL statement **as of today**, so the comparison reflects current
    // line groupings (PL header mapping, classification edits) rather
    // than what the period's statement looked like in the past.
    ProfitAndLossDto StandardPl,

    // Tally basic head name → set of ledger GUIDs sitting directly
    // under it. Direct + multi-level (leaf ledger named in line) both
    // contribute. Used by the per-head sales aggregation and by the
    // invalid-ledger resolver to identify which PL head the user
    // intended a vanished slashed ledger to roll into.
    IReadOnlyDictionary<string, HashSet<Guid>> HeadLedgerMap,

    // Stock-register totals per PL head ('Direct Expenses' / 'Indirect
    // Expenses') — i.e. NOT slash-filtered. We summarise these
    // formulaically as a synthetic "Stock (Inventory Adjustments)"
    // entry per head in SummaryByHead; by-ledger view doesn't have
    // anything to show because there's no ledger GUID to anchor to.
    IReadOnlyDictionary<string, decimal> RowTotals,

    // Sales (and related indirect-income heads categorised as 'Sales'
    // in the chart of accounts) leaf ledgers within the period, keyed
    // by ledger GUID. Carries the per-ledger signed total so the entry
    // amounts can sum exactly to Tally's grand total.
    IReadOnlyDictionary<Guid, decimal> SalesByLedger,

    // GL movements on the tracked sales heads that don't reduce to a
    // real leaf GUID — typically the "(General)" / Tally primary
    // ledger that lumps unclassified postings. Drives the synthetic
    // "Ignored Sales Expense" entry on the SummaryByHead view.
    decimal SalesWithoutLedger);
