using BranoRel.Domain.Common;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.Accounting;

/// <summary>
/// A recorded balance-confirmation outcome for a party ledger as of a date, optionally tied to
/// one voucher.
/// </summary>
public class BalanceConfirmation : BaseAuditableEntity, ICompanyScoped
{
    public Guid CompanyId { get; private set; }

    /// <summary>The party ledger the confirmation was recorded for.</summary>
    public Guid LedgerId { get; private set; }

    /// <summary>The voucher the confirmation covers; null when it has no voucher linkage.</summary>
    public Guid? VoucherId { get; private set; }

    public DateOnly AsOfDate { get; private set; }

    /// <summary>The company's own stated balance at confirmation time, stored as an absolute value.</summary>
    public decimal Balance { get; private set; }

    public BalanceType BalanceType { get; private set; }

    public BalanceConfirmationStatus Status { get; private set; }

    /// <summary>The counterparty's differing figure — present only for <see cref="BalanceConfirmationStatus.Disputed"/>.</summary>
    public decimal? PartyBalance { get; private set; }

    /// <summary>Defaults to <see cref="BalanceType"/> on a Disputed confirmation when left null.</summary>
    public BalanceType? PartyBalanceType { get; private set; }

    /// <summary>The channel the confirmation came through.</summary>
    public string Method { get; private set; } = null!;

    /// <summary>Who confirmed on the counterparty's side — free text (name/initials).</summary>
    public string? ConfirmedBy { get; private set; }

    public DateOnly ReceivedOn { get; private set; }

    public string? Note { get; private set; }

    private BalanceConfirmation() { }

    public BalanceConfirmation(
        Guid companyId,
        Guid ledgerId,
        Guid? voucherId,
        DateOnly asOfDate,
        decimal balance,
        BalanceType balanceType,
        BalanceConfirmationStatus status,
        decimal? partyBalance,
        BalanceType? partyBalanceType,
        string method,
        string? confirmedBy,
        DateOnly receivedOn,
        string? note)
    {
        CompanyId = Guard.AgainstEmpty(companyId, nameof(companyId));
        LedgerId = Guard.AgainstEmpty(ledgerId, nameof(ledgerId));
        // Guid.Empty is treated the same as null, so "no voucher" has one stored form.
        VoucherId = voucherId == Guid.Empty ? null : voucherId;
        AsOfDate = asOfDate;
        // Stored as an absolute value; the side is carried by BalanceType.
        Balance = Math.Round(Math.Abs(balance), 2, MidpointRounding.AwayFromZero);
        BalanceType = balanceType;
        Status = status;
        // Discard a party figure entirely on a non-Disputed confirmation so the persisted row is
        // always internally consistent — only Disputed carries one.
        PartyBalance = status == BalanceConfirmationStatus.Disputed && partyBalance.HasValue
            ? Math.Round(Math.Abs(partyBalance.Value), 2, MidpointRounding.AwayFromZero)
            : null;
        // The party side falls back to the company's own side only when a party figure was kept.
        // Otherwise it is null along with PartyBalance.
        PartyBalanceType = PartyBalance is null
            ? null
            : partyBalanceType ?? balanceType;
        // Method is required and trimmed. ConfirmedBy and Note turn blank input into null, so the
        // stored text is never whitespace-only.
        Method = Guard.AgainstNullOrWhiteSpace(method, nameof(method)).Trim();
        ConfirmedBy = string.IsNullOrWhiteSpace(confirmedBy) ? null : confirmedBy.Trim();
        ReceivedOn = receivedOn;
        Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
    }
}
