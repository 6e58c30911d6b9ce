using Avalonia.Media;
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

    /// <summary>Green for a confirmed balance, red for a disputed one.</summary>
    public IBrush StatusBrush => IsDisputed ? ReportInk.Loss : ReportInk.Profit;

    public string StatusLabel => LedgerStatementViewModel.ConfirmStatuses[IsDisputed ? 1 : 0];

    public string StateText => $"{(IsDisputed ? "DISPUTED" : "Confirmed")} {Dto.AsOfDate:dd-MMM-yyyy}";

    public string LedgerName => Dto.LedgerName;

    public string BooksText => $"₹{ShareText.Rupees(Dto.Balance)} {Side(Dto.BalanceType)}";

    /// <summary>
    /// A disputed row names the party's figure (₹0 when none was given, as in Summary); a
    /// confirmed one agrees with the books.
    /// </summary>
    public string AgreedClause => IsDisputed
        ? $" ·  party ₹{ShareText.Rupees(Dto.PartyBalance ?? 0)} {Side(Dto.PartyBalanceType)}  ·  difference"
        : " ·  party agrees  ·  difference";

    /// <summary>Books less the party's figure, Dr positive and Cr negative, shown unsigned.</summary>
    public string Difference =>
        $"₹{ShareText.Rupees(IsDisputed ? Math.Abs(Signed(Dto.Balance, Dto.BalanceType) - Signed(Dto.PartyBalance ?? 0, Dto.PartyBalanceType)) : 0)}";

    private static decimal Signed(decimal amount, BranoRel.Domain.Enums.BalanceType? t)
        => Side(t) == "Cr" ? -amount : amount;
}
