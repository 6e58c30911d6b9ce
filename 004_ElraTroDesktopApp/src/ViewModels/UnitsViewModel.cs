using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Inventory.Dtos;
using BranoRel.Shared.Constants;

namespace ElraTro.Desktop.App.ViewModels;

public partial class UnitsViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges, ISpotCreateForm
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private readonly MainWindowViewModel _mainViewModel;

    [ObservableProperty]
    private ObservableCollection<UnitDto> _units = new();

    [ObservableProperty] private UnitDto? _selectedUnit;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _statusMessage;
    [ObservableProperty] private string _formTitle = "Create Unit of Measure";
    [ObservableProperty] private bool _isCreateMode;
    [ObservableProperty] private string _newSymbol = string.Empty;
    [ObservableProperty] private string _newName = string.Empty;
    [ObservableProperty] private int _newDecimalPlaces = 2;
    [ObservableProperty] private Guid? _editingUnitId;

    /// <summary>
    /// The GSTN Unit Quantity Code list, shown as a picker so a unit can be
    /// set up as a standard one without retyping its code and name.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<GstUqcCodes.Standard> StandardUnits { get; }
        = GstUqcCodes.StandardList;

    [ObservableProperty] private GstUqcCodes.Standard _selectedStandardUnit;

    /// <summary>
    /// What the typed symbol means for GST: its UQC code, or a note that it is
    /// not a standard unit and so goes out as OTH.
    /// </summary>
    [ObservableProperty] private string _uqcNote;

    /// <summary>
    /// Fires from the bindable <c>NewSymbol</c> property rather than from
    /// typing, because the standard-unit picker also sets the symbol and the
    /// note must follow it there too.
    /// </summary>
    partial void OnNewSymbolChanged(string value)
    {
        UqcNote = UqcText(value);
    }

    /// <summary>
    /// True while the form is being filled in code, so setting the picker
    /// does not overwrite the symbol, name and decimal places.
    /// </summary>
    private bool _fillingForm;

    public static string UqcText(string symbol)
    {
        // Blank input gives an empty note, so no OTH warning appears before anything is typed.
        if (string.IsNullOrWhiteSpace(symbol)) return "";
        var uqc = GstUqcCodes.GetUqc(symbol, out var isStandard);
        return isStandard
            ? $"GST returns, e-Invoice and e-Way Bill will report this unit as UQC {uqc}."
            : "Not a standard GST unit: returns will report it as OTH (Others). Pick a standard unit above if one fits.";
    }

    partial void OnSelectedStandardUnitChanged(GstUqcCodes.Standard value)
    {
        // A null value comes from the form clearing the picker; neither that nor a code-driven
        // selection should overwrite the typed fields.
        if (value is null || _fillingForm) return;
        NewSymbol = value.Code;
        NewName = value.Name;
        NewDecimalPlaces = value.Decimals;
    }

    public UnitsViewModel(IElraTroClient client, ISettingsStore settings, MainWindowViewModel mainViewModel)
    {
        _client = client;
        _settings = settings;
        _mainViewModel = mainViewModel;
        // Watches the properties whose names start with "New" and resets its baseline around
        // IsCreateMode, so HasUnsavedChanges only reflects edits made after the form opened.
        _changes = FormChangeTracker.Watch(this, nameof(IsCreateMode), new[] { "New" });
    }

    /// <summary>
    /// Guid.Empty stands for no active company and makes loading, saving and deleting stop early.
    /// </summary>
    private Guid GetCompanyId() => _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;

    private readonly FormChangeTracker _changes;

    /// <summary>True while the unit form holds changes that have not been saved.</summary>
    public bool HasUnsavedChanges => IsCreateMode && _changes.IsChanged;

    public void DiscardChanges() => CancelEdit();

    /// <summary>Spot-create mode.</summary>
    public bool IsSpotMode { get; private set; }

    /// <summary>Reason the spot create cannot happen — for the form's refusal message.</summary>
    public string? SpotRefusal => IsCreateMode ? null
        : (!string.IsNullOrWhiteSpace(StatusMessage) ? StatusMessage : "This master cannot be created here.");

    public event Action<object>? SpotCreated;
    public event Action? SpotCancelled;

    /// <summary>
    /// Opens a blank unit form with the symbol already filled; the form stays
    /// closed when the branch lock refuses it.
    /// </summary>
    public async Task BeginSpotAsync(string? symbol)
    {
        // Set before loading so a later cancel raises SpotCancelled instead of just closing the
        // form, and a create raises SpotCreated instead of closing it.
        IsSpotMode = true;
        await LoadUnitsAsync();
        // ToggleCreateMode refuses while the branch lock is on and leaves IsCreateMode false, so
        // the second check is what keeps the form closed and the symbol unset; SpotRefusal then
        // reads the lock message from StatusMessage.
        if (!IsCreateMode) ToggleCreateMode();
        if (!IsCreateMode) return;
        StatusMessage = string.Empty;
        NewSymbol = symbol?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Escape closes the open unit form.
    /// </summary>
    public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
    {
        // Only a bare Escape counts, and only while the form is open, so other screens' Escape
        // handling is not swallowed.
        if (key == Key.Escape && modifiers == KeyModifiers.None && IsCreateMode)
        {
            CancelEdit();
            return true;
        }
        return false;
    }

    [RelayCommand]
    public async Task LoadUnitsAsync()
    {
        var companyId = GetCompanyId();
        // With no active company nothing is loaded and the status message is left unchanged.
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        StatusMessage = "Loading units...";
        try
        {
            var response = await _client.Inventory.GetUnitsAsync(companyId);
            // The whole collection is replaced, not refilled, so views bound to Units must follow
            // the property change.
            Units = new ObservableCollection<UnitDto>(response);
            StatusMessage = $"Loaded {Units.Count} units.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void ToggleCreateMode()
    {
        // Head-office-owned masters cannot be created or edited at a branch; the lock message goes
        // to the status line instead.
        if (BranchMasters.FromHq)
        {
            StatusMessage = BranchMasters.Message;
            return;
        }
        IsCreateMode = !IsCreateMode;
        // Opening the form always starts a blank create with 2 decimal places, even when a unit
        // was being edited before.
        if (IsCreateMode)
        {
            EditingUnitId = null;
            FormTitle = "Create Unit of Measure";
            NewSymbol = string.Empty;
            NewName = string.Empty;
            NewDecimalPlaces = 2;
            // Clearing the picker must not copy anything into the form; the guard also covers a
            // picker that would otherwise fire with a stale value.
            _fillingForm = true;
            SelectedStandardUnit = null;
            _fillingForm = false;
        }
    }

    [RelayCommand]
    public void EditSelectedUnit()
    {
        if (SelectedUnit is null) return;

        EditingUnitId = SelectedUnit.Id;
        NewSymbol = SelectedUnit.Symbol;
        NewName = SelectedUnit.Name;
        NewDecimalPlaces = SelectedUnit.DecimalPlaces;

        // Reflect the unit back onto the standard-unit picker: if the saved
        // symbol is a recognised UQC (KGS, NOS...) select it, without letting
        // the picker overwrite the saved name and decimal places.
        _fillingForm = true;
        SelectedStandardUnit = GstUqcCodes.FindStandard(SelectedUnit.Symbol);
        _fillingForm = false;

        FormTitle = $"Edit Unit - {SelectedUnit.Symbol}";
        IsCreateMode = true;
    }

    [RelayCommand]
    public void CancelEdit()
    {
        // A spot form is closed by its host, so the local edit state is left alone.
        if (IsSpotMode) { SpotCancelled?.Invoke(); return; }
        IsCreateMode = false;
        EditingUnitId = null;
        FormTitle = "Create Unit of Measure";
    }

    [RelayCommand]
    public async Task SaveUnitAsync()
    {
        if (BranchMasters.FromHq)
        {
            StatusMessage = BranchMasters.Message;
            return;
        }

        var companyId = GetCompanyId();
        // A missing company is reported with the same message as an empty symbol or name.
        if (companyId == Guid.Empty || string.IsNullOrWhiteSpace(NewSymbol) || string.IsNullOrWhiteSpace(NewName))
        {
            StatusMessage = "Symbol and Formal Name are required.";
            return;
        }

        IsLoading = true;
        try
        {
            if (EditingUnitId.HasValue)
            {
                var command = new UpdateUnitCommand(
                    companyId,
                    EditingUnitId.Value,
                    NewSymbol.Trim(),
                    NewName.Trim(),
                    NewDecimalPlaces,
                    Units.FirstOrDefault(u => u.Id == EditingUnitId.Value)?.IsActive ?? true);

                var updated = await _client.Inventory.UpdateUnitAsync(companyId, EditingUnitId.Value, command);
                // IndexOf on a null from FirstOrDefault returns -1, so an updated unit that is no
                // longer in the list is skipped rather than inserted.
                var index = Units.IndexOf(Units.FirstOrDefault(u => u.Id == updated.Id));
                if (index >= 0) Units[index] = updated;
                SelectedUnit = updated;

                // CancelEdit runs before the status is set because, in spot mode, it raises
                // SpotCancelled and returns without closing the form.
                CancelEdit();
                StatusMessage = $"Updated unit '{updated.Symbol}'.";
            }
            else
            {
                var command = new CreateUnitCommand(
                    companyId,
                    NewSymbol.Trim(),
                    NewName.Trim(),
                    NewDecimalPlaces);

                var created = await _client.Inventory.CreateUnitAsync(companyId, command);
                Units.Add(created);
                SelectedUnit = created;

                // In spot mode the host takes the created unit and closes the form itself, so the
                // form is not reset here.
                if (IsSpotMode) { SpotCreated?.Invoke(created); }
                else { CancelEdit(); StatusMessage = $"Created unit '{created.Symbol}'."; }
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task DeleteUnitAsync()
    {
        if (BranchMasters.FromHq)
        {
            StatusMessage = BranchMasters.Message;
            return;
        }

        if (SelectedUnit is null) return;
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        try
        {
            await _client.Inventory.DeleteUnitAsync(companyId, SelectedUnit.Id);
            // Removed only after the server call succeeds; a failed delete leaves the list and
            // selection as they were.
            Units.Remove(SelectedUnit);
            SelectedUnit = null;
            // Closes any open edit form, which may still hold the deleted unit's id.
            CancelEdit();
            StatusMessage = "Unit deleted.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Delete failed: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void Back()
    {
        _mainViewModel.NavigateToInventoryMaster();
    }
}
