/*
 * Wraps one party's outstanding-reminder data as an observable grid row, formatting its fields for
 * display and holding the user-editable include flag and status text.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using BranoRel.Application.Features.Notifications.Reminders;

namespace ElraTro.Desktop.App.Views;

/// <summary>One row of the reminders grid — party + amount/ageing + an include toggle.</summary>
public partial class ReminderRow : ObservableObject
{
    public ReminderRow(OutstandingReminderPartyDto p)
    {
        Party = p;
        _include = p.Phone is not null;            // default-select only those that can be reached
        // Rows without a phone start unticked and already show why they are skipped.
        _status = p.Phone is null ? "No mobile - skipped" : "";
    }

    public OutstandingReminderPartyDto Party { get; }
    public string Name => Party.PartyName;
    public string Phone => Party.Phone ?? "—";
    public string Amount => "₹" + OutstandingReminders.Rupees(Party.Amount);
    public int Bills => Party.BillCount;
    /// <summary>
    /// No oldest due date shows an empty cell.
    /// </summary>
    public string Oldest => Party.OldestDue?.ToString("dd-MMM-yyyy") ?? "";
    public int Overdue => Party.MaxOverdueDays;

    /// <summary>
    /// The toolkit generates the Include and Status properties with change notifications from these
    /// fields.
    /// </summary>
    [ObservableProperty] private bool _include;
    [ObservableProperty] private string _status;
}
