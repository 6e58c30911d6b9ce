namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// One month of the sales-versus-purchase trend. MonthLabel is display text only; order by Year and
/// Month. NetAmount is negative when purchases exceed sales for that month.
/// </summary>
public record MonthwiseTrendPointDto(
    string MonthLabel,           // "Apr'25"
    int Year,
    int Month,                   // 4..12 then 1..3
    decimal SalesAmount,         // sum(SalesType.Amount) over LedgerWise where LedgerId = customerId
    decimal PurchaseAmount,      // sum(PurchaseType.Amount) over LedgerWise where LedgerId = supplierId
    decimal NetAmount)           // SalesAmount - PurchaseAmount
{
    /// <summary>
    /// Kept as an explicit computed property so the API contract (spec 26 Report 13 §1:
    /// "NetDifference")  matches the field name the client asserts on. Equal to NetAmount
    /// per the formula `Sales - Purchase` (spec 26 Report 13 §4 Formula Reconciliation).
    /// </summary>
    public decimal NetDifference => NetAmount;
}
