/*
 * Classifies how a receipt was paid by searching its narration and ledger name for keywords. The
 * checks run in a fixed order and the first match wins. An unmatched bank receipt becomes a bank
 * mode, and everything else is treated as credit.
 */
namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// How each receipt was actually paid, read off the receipt voucher itself
/// (narration + who it was taken from).
/// </summary>
public static class TenderModes
{
    public static string Of(string narration, string ledgerName, bool isBank)
    {
        // A null narration or ledger name becomes empty text here. Matching is a case-insensitive
        // substring search, so 'UPI via card' returns UPI because UPI is checked first.
        var text = $"{narration} {ledgerName}".ToLowerInvariant();

        if (text.Contains("upi") || text.Contains("gpay") || text.Contains("phonepe")
            || text.Contains("paytm") || text.Contains("bhim"))
            return "UPI";
        if (text.Contains("card") || text.Contains("pos machine") || text.Contains("edc") || text.Contains("swipe"))
            return "Card";
        if (text.Contains("cheque") || text.Contains("check") || text.Contains("chq"))
            return "Cheque";
        if (text.Contains("wallet"))
            return "Wallet";
        if (text.Contains("credit note"))
            return "Credit Note";
        if (text.Contains("neft") || text.Contains("rtgs") || text.Contains("imps"))
            return "Bank Transfer";

        if (isBank)
            return string.IsNullOrWhiteSpace(ledgerName) ? "Bank" : $"Bank - {ledgerName}";

        // This label starts with 'Credit', which FlashHighlights counts as sold on credit.
        return "Credit (on account)";
    }
}
