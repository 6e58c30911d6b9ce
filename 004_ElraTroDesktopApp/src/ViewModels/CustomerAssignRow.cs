/*
 * Wraps one ledger as a selectable row that holds a chosen salesman and reports whether it differs
 * from the saved assignment. Saved swaps in the updated ledger and refreshes the dependent values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Salesmen.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class CustomerAssignRow : ObservableObject
{
    [ObservableProperty] private bool _isChecked;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsChanged))]
    private SalesmanDto? _salesman;

    public CustomerAssignRow(LedgerDto ledger, SalesmanDto? salesman)
    {
        Ledger = ledger;
        _salesman = salesman;
    }

    public LedgerDto Ledger { get; private set; }
    public string Name => Ledger.Name;
    public string Group => Ledger.AccountGroupName;
    public string Gstin => Ledger.Gstin;
    public string Phone => Ledger.PhoneNumber;
    public string State => Ledger.State;

    public string SavedSalesman => Ledger.AssignedExecutive ?? "-";
    /// <summary>
    /// Compares ids, so clearing the salesman on an unassigned ledger (both null) counts as
    /// unchanged.
    /// </summary>
    public bool IsChanged => Salesman?.Id != Ledger.AssignedExecutiveId;

    public void Saved(LedgerDto updated)
    {
        Ledger = updated;
        // Ledger raises no change notice itself, so both derived values are announced here.
        OnPropertyChanged(nameof(IsChanged));
        OnPropertyChanged(nameof(SavedSalesman));
    }
}
