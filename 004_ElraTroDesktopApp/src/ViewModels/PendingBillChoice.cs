/*
 * Represents one pending bill as a selectable row: the constructor values are fixed, while
 * IsSelected and Applied are editable, and each change of either is reported through the Changed
 * callback with the property's name.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BranoRel.Domain.Enums;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>One pending bill that can be picked and have an amount applied against it.</summary>
public partial class PendingBillChoice : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private decimal _applied;

    /// <summary>
    /// Set by the owner to hear about edits; it receives the row and either nameof(IsSelected) or
    /// nameof(Applied), and while null, edits go unreported.
    /// </summary>
    internal Action<PendingBillChoice, string>? Changed;

    public PendingBillChoice(string reference, decimal pending, BalanceType pendingType, DateOnly? billDate,
        DateOnly? dueDate, int? overdueDays, string? narration)
    {
        BillReference = reference;
        PendingAmount = pending;
        PendingType = pendingType;
        BillDate = billDate;
        DueDate = dueDate;
        OverdueDays = overdueDays;
        Narration = narration;
    }

    public string BillReference { get; }
    public decimal PendingAmount { get; }
    public BalanceType PendingType { get; }
    public DateOnly? BillDate { get; }
    public DateOnly? DueDate { get; }
    public int? OverdueDays { get; }
    public string? Narration { get; }

    /// <summary>
    /// Joins only the parts present with " · "; e.g. with no dates, no overdue days and no
    /// narration, 1500 pending as Debit gives "Pending ₹1,500.00 Dr" under a culture that groups
    /// thousands with commas.
    /// </summary>
    public string Details
    {
        get
        {
            var parts = new List<string>();
            if (BillDate is { } billDate) parts.Add($"Date {billDate:dd-MM-yyyy}");
            if (DueDate is { } dueDate) parts.Add($"Due {dueDate:dd-MM-yyyy}");
            parts.Add($"Pending ₹{PendingAmount:N2} {(PendingType == BalanceType.Debit ? "Dr" : "Cr")}");
            // A null OverdueDays compares as false here and in IsOverdue, so it adds nothing.
            if (OverdueDays > 0) parts.Add($"{OverdueDays}d overdue");
            if (!string.IsNullOrWhiteSpace(Narration)) parts.Add(Narration);
            return string.Join(" · ", parts);
        }
    }

    public bool IsOverdue => OverdueDays > 0;

    partial void OnIsSelectedChanged(bool value) => Changed?.Invoke(this, nameof(IsSelected));

    partial void OnAppliedChanged(decimal value) => Changed?.Invoke(this, nameof(Applied));
}
