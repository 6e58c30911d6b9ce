/*
 * Records one credit reference of a given kind, tied to a voucher and a ledger. It can also carry
 * a source invoice, a party ledger, a customer name and phone, and a flag saying whether it can be
 * redeemed. The only way to build one is Create, which checks the three required ids and
 * normalizes the customer text, and no method changes the record afterwards.
 */
using BranoRel.Domain.Common;

namespace BranoRel.Domain.Entities.Accounting;

public class CreditNoteReference : BaseEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }
    public CreditReferenceKind Kind { get; private set; }
    public Guid VoucherId { get; private set; }
    public Guid LedgerId { get; private set; }
    public Guid? SourceInvoiceVoucherId { get; private set; }
    public Guid? PartyLedgerId { get; private set; }
    public string? CustomerName { get; private set; }
    public string? CustomerPhone { get; private set; }
    public bool IsRedeemable { get; private set; }
    /// <summary>
    /// Filled from the caller's nowUtc in Create rather than read from a clock, so the caller
    /// controls the timestamp.
    /// </summary>
    public DateTime CreatedAtUtc { get; private set; }

    private CreditNoteReference() { }

    public static CreditNoteReference Create(
        Guid companyId,
        CreditReferenceKind kind,
        Guid voucherId,
        Guid ledgerId,
        Guid? sourceInvoiceVoucherId,
        Guid? partyLedgerId,
        string? customerName,
        string? customerPhone,
        bool isRedeemable,
        DateTime nowUtc)
    {
        // Only these three ids are required; the optional ids are stored exactly as passed.
        if (companyId == Guid.Empty) throw new ArgumentException("Company is required.", nameof(companyId));
        if (voucherId == Guid.Empty) throw new ArgumentException("Voucher is required.", nameof(voucherId));
        if (ledgerId == Guid.Empty) throw new ArgumentException("Ledger is required.", nameof(ledgerId));

        return new CreditNoteReference
        {
            CompanyId = companyId,
            Kind = kind,
            VoucherId = voucherId,
            LedgerId = ledgerId,
            SourceInvoiceVoucherId = sourceInvoiceVoucherId,
            PartyLedgerId = partyLedgerId,
            CustomerName = Trim(customerName, 150),
            CustomerPhone = Trim(customerPhone, 20),
            IsRedeemable = isRedeemable,
            CreatedAtUtc = nowUtc
        };
    }

    /// <summary>
    /// Trims first, so surrounding spaces don't count against max. For example, "  abc  " becomes
    /// "abc", an all-space value becomes null, and a 25-character phone keeps its first 20
    /// characters.
    /// </summary>
    private static string? Trim(string? value, int max)
    {
        var t = value?.Trim();
        if (string.IsNullOrEmpty(t)) return null;
        return t.Length <= max ? t : t[..max];
    }
}
