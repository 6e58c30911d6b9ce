using ElraTro.Desktop.Core.Sharing;
using BranoRel.Application.Features.BalanceConfirmations;
using BranoRel.Domain.Entities.Accounting;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>One balance-confirmation row for the party detail screen.</summary>
public sealed class BalanceConfirmationRow
{
    public BalanceConfirmationRow(BalanceConfirmationDto dto)
    {
        Dto = dto;
    }

    public BalanceConfirmationDto Dto { get; }

    /// <summary>
    /// Any value other than Credit, including null, is shown as "Dr", so a missing balance type
    /// reads as debit.
    /// </summary>
    private static string Side(BranoRel.Domain.Enums.BalanceType? t)
        => t == BranoRel.Domain.Enums.BalanceType.Credit ? "Cr" : "Dr";

    public bool IsDisputed => Dto.Status == BalanceConfirmationStatus.Disputed;

    /// <summary>
    /// Any status other than Disputed is shown as "confirmed". A disputed row with no party balance
    /// shows ₹0, and an empty or whitespace ConfirmedBy drops the "by" part.
    /// </summary>
    public string Summary =>
        $"{Dto.AsOfDate:dd-MMM-yyyy} ₹{ShareText.Rupees(Dto.Balance)} {Side(Dto.BalanceType)} " +
        (IsDisputed
            ? $"DISPUTED (party: ₹{ShareText.Rupees(Dto.PartyBalance ?? 0)} {Side(Dto.PartyBalanceType)})"
            : "confirmed") +
        $" · {Dto.Method}" +
        (string.IsNullOrWhiteSpace(Dto.ConfirmedBy) ? string.Empty : $" by {Dto.ConfirmedBy}") +
        $" on {Dto.ReceivedOn:dd-MMM-yyyy}";

    public string Note => Dto.Note;
}
