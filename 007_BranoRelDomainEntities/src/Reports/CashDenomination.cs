/*
 * Records one company's cash count by denomination for a date and compares it with a closing cash
 * figure. The constructor fixes the company and date. UpdateCounts then replaces every count,
 * recomputes the total and stores the difference against the closing figure given. The three
 * amounts stay consistent with each other only because that method sets them together.
 */
using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Reports;

public class CashDenomination : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public DateOnly Date { get; private set; }
    public int Notes2000 { get; private set; }
    public int Notes500 { get; private set; }
    public int Notes200 { get; private set; }
    public int Notes100 { get; private set; }
    public int Notes50 { get; private set; }
    public int Notes20 { get; private set; }
    public int Notes10 { get; private set; }
    public int Notes5 { get; private set; }
    public int Coins2 { get; private set; }
    public int Coins1 { get; private set; }
    public decimal TotalAmount { get; private set; }
    public decimal ClosingCash { get; private set; }
    public decimal Difference { get; private set; }
    public string? Remarks { get; private set; }

    private CashDenomination() { }

    public CashDenomination(Guid companyId, DateOnly date)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        Date = date;
    }

    public void UpdateCounts(int notes2000, int notes500, int notes200, int notes100, int notes50, int notes20, int notes10, int notes5, int coins2, int coins1, decimal closingCash, string? remarks = null)
    {
        // Negative counts are clamped to zero instead of rejected, so -3 is stored as 0.
        Notes2000 = Math.Max(0, notes2000);
        Notes500 = Math.Max(0, notes500);
        Notes200 = Math.Max(0, notes200);
        Notes100 = Math.Max(0, notes100);
        Notes50 = Math.Max(0, notes50);
        Notes20 = Math.Max(0, notes20);
        Notes10 = Math.Max(0, notes10);
        Notes5 = Math.Max(0, notes5);
        Coins2 = Math.Max(0, coins2);
        Coins1 = Math.Max(0, coins1);

        // Uses the clamped properties, not the raw arguments. For example, two 500 notes and three
        // 2 coins give 1006.
        TotalAmount = (Notes2000 * 2000m) + (Notes500 * 500m) + (Notes200 * 200m) +
                      (Notes100 * 100m) + (Notes50 * 50m) + (Notes20 * 20m) +
                      (Notes10 * 10m) + (Notes5 * 5m) + (Coins2 * 2m) + (Coins1 * 1m);

        ClosingCash = closingCash;
        // Positive means more cash was counted than the closing figure: a total of 1006 against a
        // closing figure of 1000 gives 6. The closing figure is stored as given, unclamped.
        Difference = TotalAmount - closingCash;
        Remarks = remarks;
    }
}
