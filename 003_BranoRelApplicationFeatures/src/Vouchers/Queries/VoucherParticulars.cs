using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.Vouchers.Queries;

/// <summary>
/// The industry "particulars" / "credited-to" convention: a voucher is recorded and
/// shown from ONE party's side — the party ledger — with its balancing ledger as the
/// "by"/"to" lines. The GST ledger rarely leads in Sales/Purchase (industry listings
/// show the customer or vendor), and the buyer's name is the fallback when no ledger
/// name is available.
/// </summary>
public static class VoucherParticulars
{
    /// <summary>Which side carries the party for a voucher category — null when there is none.</summary>
    public static BalanceType? PartySide(VoucherCategory category) => category switch
    {
        VoucherCategory.Sales or VoucherCategory.CreditNote
            or VoucherCategory.JobWorkOut => BalanceType.Debit, // Dr customer / Cr "by" ledgers
        VoucherCategory.Purchase or VoucherCategory.DebitNote => BalanceType.Credit, // Cr supplier / Dr "to" ledgers
        _ => null, // Payment/Receipt/Contra/Journal stay with the main ledger
    };

    /// <summary>
    /// The money value an Invoice 70-mm POS slip prices a voucher by — the party line's
    /// own amount, falling back to the debit total. A "round off" adjustment line on the
    /// party's side (Tally's Rounded-Off ledger posts Dr when it reduces the due) is
    /// skipped so the receipt carries the exact party-balance delta, never a rupee more.
    /// <paramref name="lines" /> is (balance side, amount, ledger name).
    /// </summary>
    public static decimal InvoiceValue(
        VoucherCategory category, IEnumerable<(BalanceType Side, decimal Amount, string LedgerName)> lines, decimal debitTotal)
    {
        // Categories without a party side skip the line scan entirely, so lines are never
        // enumerated for Payment, Receipt, Contra or Journal.
        var side = PartySide(category);
        if (side is null) return debitTotal; // Payment/Receipt/Contra/Journal: debit total stays

        // Any ledger whose name contains "round" in any case is treated as round-off, so a party
        // ledger with that word in its name would also be skipped.
        static bool IsRoundOff(string? ledgerName) =>
            ledgerName != null &&
            ledgerName.Contains("round", StringComparison.OrdinalIgnoreCase);

        // Materialised once so the empty check and the sum do not enumerate the source twice.
        var materialized = lines.ToList();
        if (materialized.Count == 0) return debitTotal;

        // Sums every non-round-off line on the party side, so a voucher with two Dr customer lines
        // prints their total.
        var partySideTotal = materialized
            .Where(l => l.Side == side.Value && !IsRoundOff(l.LedgerName))
            .Sum(l => l.Amount);

        // A zero or negative sum falls back to the debit total; e.g. Sales lines Dr Customer 1180,
        // Dr Round Off 0.40 print 1180, but only a Cr side present prints the debit total.
        return partySideTotal > 0 ? partySideTotal : debitTotal;
    }

    /// <summary>
    /// The display name for a voucher's PRIMARY party under the industry convention:
    /// the named party ledger, else the ledger on the category's party side — Sales show
    /// the debit-master, Purchase the credit-master — then the buyer's name when no
    /// ledger name is available.
    /// </summary>
    public static string? PartyName(VoucherCategory category, string? partyLedger, string? mainDebit, string? mainCredit, string? buyerName)
    {
        // A non-blank party ledger always wins, whatever the category.
        if (!string.IsNullOrWhiteSpace(partyLedger)) return partyLedger;

        // Null or whitespace from the chosen side is not replaced by the other side, except in the
        // default arm where only a null mainDebit falls through to mainCredit.
        var chosen = category switch
        {
            VoucherCategory.Sales or VoucherCategory.CreditNote or VoucherCategory.SalesOrder
                or VoucherCategory.DeliveryNote or VoucherCategory.Quotation
                or VoucherCategory.JobWorkOut => mainDebit,
            VoucherCategory.Purchase or VoucherCategory.DebitNote or VoucherCategory.PurchaseOrder
                or VoucherCategory.ReceiptNote => mainCredit,
            VoucherCategory.Contra => mainCredit, // "by Cash"
            _ => mainDebit ?? mainCredit,
        };

        // Returns null rather than a blank string when nothing usable is found.
        return !string.IsNullOrWhiteSpace(chosen) ? chosen : (!string.IsNullOrWhiteSpace(buyerName) ? buyerName : null);
    }
}
