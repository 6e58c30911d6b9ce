using CommunityToolkit.Mvvm.ComponentModel;
using ElraTro.Desktop.Core.Masters;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Notifications.Dtos;
using BranoRel.Shared.Constants;

namespace ElraTro.Desktop.App.ViewModels;

public partial class CompanySettingsViewModel : ViewModelBase, IKeyboardScreen
{

    /// <summary>
    /// Both pickers stay null until settings load, so a save sends no margin method then.
    /// </summary>
    [ObservableProperty] private MarginCostingOption? _selectedMargin;
    [ObservableProperty] private MarginCostingOption? _selectedProductionCost;

    [ObservableProperty]
    private CodeLabel? _templateChannel;

    [ObservableProperty]
    private CodeLabel? _templateCategory;

    partial void OnSelectedBankLedgerChanged(LedgerDto? value)
    {
        // Returns while a ledger is being chosen programmatically, so that choice does not
        // overwrite the bank fields.
        if (_choosingBankLedger || value is null) return;
        // the ledger's own details first, then this screen's store
        var (details, note) = BankDetailsFill.FromLedger(value.Name, DetailsOf(value), ShownBankDetails);
        BankName = details.BankName;
        BankAccountNumber = details.AccountNumber;
        BankIfsc = details.Ifsc;
        BankBranch = details.Branch;
        // A note from the fill takes precedence; the default reminder only shows when it returns
        // none.
        BankLedgerNote = note ?? $"Filled from \"{value.Name}\" - Save settings (Ctrl+S) to print them on bills.";
    }

    /// <summary>Fills the State picker and the PAN from a complete, well-formed GSTIN.</summary>
    partial void OnGstinChanged(string? value)
    {
        // Clearing first keeps an old warning or fill message from outliving the text it
        // described.
        GstinNote = null;
        if (_filling) return; // the load fills hold state and PAN as their own - wiping them is not what someone typed
        var text = (value ?? string.Empty).Trim().ToUpperInvariant();
        // Any length other than 15 leaves the note cleared and touches nothing, so partial input
        // never raises a warning.
        if (text.Length != 15) return; // 15 is the only length a GSTIN is - mid-typing is not an error
        if (!GstStateCodes.IsValidGstinFormat(text))
        {
            GstinNote = "This GSTIN does not look right - check it against the GST certificate.";
            return;
        }
        var filled = new List<string>();
        // The first two characters select the state; if they map to no known name, the state is
        // left as it is while the PAN can still be filled.
        var stateName = GstStateCodes.TryGetStateName(text[..2]);
        // The state is only reassigned when it differs, so the note lists only what actually
        // changed.
        if (stateName is not null && !string.Equals(State, stateName, StringComparison.OrdinalIgnoreCase))
        {
            // a name the picker does not carry yet is added, not dropped
            if (!States.Contains(stateName)) States.Add(stateName);
            State = stateName;
            filled.Add($"state {stateName}");
        }
        // Characters 3 to 12 (Substring(2, 10)) are taken as the PAN; the compare ignores case and
        // outer spaces so an equal PAN is not rewritten or reported.
        if (!string.Equals(Pan?.Trim(), text.Substring(2, 10), StringComparison.OrdinalIgnoreCase))
        {
            Pan = text.Substring(2, 10);
            filled.Add($"PAN {Pan}");
        }
        // When the GSTIN already agrees with both fields, no note is shown.
        if (filled.Count > 0) GstinNote = "Filled in from the GSTIN: " + string.Join(", ", filled) + ".";
    }

    /// <summary>
    /// Both flags feed SellingBelowCostMode, so a change to either must raise its notification.
    /// </summary>
    partial void OnRestrictSaleBelowDpPriceChanged(bool value) => OnPropertyChanged(nameof(SellingBelowCostMode));
    partial void OnSaleBelowCostChanged(bool value) => OnPropertyChanged(nameof(SellingBelowCostMode));
}
