namespace BranoRel.Domain.Enums;

/// <summary>
/// The trading role of a ledger in the GP &amp; P&amp;L statement: a ledger marked as trading
/// turnover or trading purchase feeds Total Sales or Purchases straight from its postings.
/// </summary>
public enum LedgerClassification
{
    None = 0,
    TurnoverForTrading = 1,
    PurchaseForTrading = 2
}
