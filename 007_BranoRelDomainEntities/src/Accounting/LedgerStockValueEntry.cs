using BranoRel.Domain.Common;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// A stock value entered by hand for a stock ledger as of a date; it stands in for the computed
/// closing stock of that ledger on that date.
/// </summary>
public class LedgerStockValueEntry : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public Guid LedgerId { get; private set; }
    public Ledger Ledger { get; private set; } = null!;
    public DateOnly AsOfDate { get; private set; }
    public decimal Value { get; private set; }
    public string? Narration { get; private set; }

    private LedgerStockValueEntry() { }

    public LedgerStockValueEntry(Guid companyId, Guid ledgerId, DateOnly asOfDate, decimal value, string? narration)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        LedgerId = Guard.AgainstEmpty(ledgerId, nameof(ledgerId));
        AsOfDate = asOfDate;
        Value = value;
        Narration = narration;
    }

    public void Update(decimal value, string? narration)
    {
        Value = value;
        Narration = narration;
    }
}
