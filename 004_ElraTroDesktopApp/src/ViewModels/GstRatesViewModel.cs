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
using BranoRel.Application.Features.Inventory.GstRates;

namespace ElraTro.Desktop.App.ViewModels
{
    /// <summary>
    ///     GST Rates screen, under Inventory Masters. Lists the GST tax rates. Standard rates cannot be
    ///     edited or deleted; any other rate can be added, edited or deleted. Active rates become the
    ///     choices in a stock item's GST Rate box.
    /// </summary>
    public partial class GstRatesViewModel : ViewModelBase, IKeyboardScreen, IUnsavedChanges
    {
        private readonly IElraTroClient _client;
        private readonly ISettingsStore _settings;
        private readonly MainWindowViewModel _mainViewModel;
        private readonly FormChangeTracker _changes;

        // Rates the GST portal accepts in a GSTR-1 return; any other rate gets a warning as the
        // user types.
        private static readonly decimal[] PortalRates = { 0m, 0.1m, 0.25m, 1m, 1.5m, 3m, 5m, 6m, 7.5m, 12m, 18m, 28m, 40m };

        [ObservableProperty] private ObservableCollection<GstRateRow> _rates = new();
        [ObservableProperty] private GstRateRow? _selectedRate;
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private string? _statusMessage;
        [ObservableProperty] private string _formTitle = "Add GST Rate";

        /// <summary>Whether the rate editor is open.</summary>
        [ObservableProperty] private bool _isCreateMode;

        /// <summary>The rate being edited, or null when adding one.</summary>
        [ObservableProperty] private Guid? _editingRateId;

        [ObservableProperty] private string _newRateText = string.Empty;
        [ObservableProperty] private string _newDescription = string.Empty;
        [ObservableProperty] private bool _newIsActive = true;

        // The portal check has its own warning rather than the general status line, so it is not
        // read as an error.
        [ObservableProperty] private string? _rateWarning;

        public GstRatesViewModel(IElraTroClient client, ISettingsStore settings, MainWindowViewModel mainViewModel)
        {
            _client = client;
            _settings = settings;
            _mainViewModel = mainViewModel;

            // Only properties whose names start with "New" count as edits, and the tracker is tied
            // to IsCreateMode, so opening or closing the editor marks where changes are counted
            // from.
            _changes = FormChangeTracker.Watch(this, nameof(IsCreateMode), new[] { "New" });
        }

        /// <summary>
        /// With no active company the id is Guid.Empty, which makes load, save and delete return
        /// before calling the server.
        /// </summary>
        private Guid GetCompanyId() => _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;

        // Changes count as unsaved only while the editor is open.
        public bool HasUnsavedChanges => IsCreateMode && _changes.IsChanged;

        public void DiscardChanges() => CancelEdit();

        public bool HandleKey(Key key, KeyModifiers modifiers, bool inTextInput)
        {
            // Escape closes the editor, the same as the Cancel button.
            if (key == Key.Escape && modifiers == KeyModifiers.None && IsCreateMode)
            {
                CancelEdit();
                return true;
            }

            return false;
        }

        partial void OnNewRateTextChanged(string value)
        {
            // Only a rate that parses clean gets the portal check; while the text is empty or
            // invalid the warning stays cleared, and the parse error is left for Save to show.
            var rate = ParseRate(value, out _);

            RateWarning = rate.HasValue && !PortalRates.Contains(rate.Value)
                ? $"The GST portal does not accept {rate.Value:0.##}% in a return. Sales at this rate will be refused when GSTR-1 is uploaded."
                : null;
        }

        /// <summary>Reads the rate as a person types it, so <c>7.5%</c>, <c>7.5</c> and <c> 7.5 %</c>
        ///     all read as 7.5.</summary>
        public static decimal? ParseRate(string? text, out string? error)
        {
            error = null;

            // The outer trims come before and after removing the percent sign, so " 7.5 %" loses
            // both spaces; only trailing percent signs are removed.
            var s = (text ?? string.Empty).Trim().TrimEnd('%').Trim();
            if (s.Length == 0) { error = "Enter the rate."; return null; }

            // Invariant culture keeps the decimal point as "." whatever the machine's culture, so
            // "7,5" does not read as 7.5; NumberStyles.Number still allows thousands separators.
            if (!decimal.TryParse(s, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var rate))
            { error = "Enter a number, e.g. 7.5"; return null; }

            if (rate < 0 || rate > 100) { error = "A GST rate is between 0 and 100%."; return null; }
            // Rounding to two places and comparing rejects 7.125 but accepts 7.50, since decimal
            // equality ignores trailing zeros.
            if (decimal.Round(rate, 2) != rate) { error = "At most two decimals (e.g. 7.5 or 0.25)."; return null; }
            return rate;
        }

        [RelayCommand]
        public async Task LoadRatesAsync()
        {
            var companyId = GetCompanyId();
            if (companyId == Guid.Empty) return;

            IsLoading = true;
            StatusMessage = "Loading GST rates...";

            try
            {
                var all = await _client.Inventory.GetGstRatesAsync(companyId);

                // The collection is replaced, not cleared and refilled, so any SelectedRate held
                // before the load no longer belongs to Rates.
                Rates = new ObservableCollection<GstRateRow>(all.Select(r => new GstRateRow(r)));

                // Active rates become the choices in a stock item's GST Rate box.
                GstRateChoices.Set(all.Where(r => r.IsActive).Select(r => r.RatePercent));
                // The count in brackets covers every non-standard rate, active or not.
                StatusMessage = $"{Rates.Count} GST rates ({Rates.Count(r => !r.Dto.IsStandard)} added by you).";
            }
            catch (System.Exception ex)
            {
                StatusMessage = "Error: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        public void ToggleCreateMode()
        {
            // Edits made at head office are refused here before the editor is opened or closed.
            if (BranchMasters.FromHq) { StatusMessage = BranchMasters.Message; return; }

            // The same command opens and closes the editor; the fields are reset only on opening,
            // so closing leaves them as they were.
            IsCreateMode = !IsCreateMode;
            if (IsCreateMode)
            {
                EditingRateId = null;
                FormTitle = "Add GST Rate";
                NewRateText = string.Empty;
                NewDescription = string.Empty;
                NewIsActive = true;
            }
        }

        [RelayCommand]
        public void EditSelectedRate()
        {
            if (SelectedRate is null) return;

            // A standard rate, or one without an id, cannot be changed here.
            if (SelectedRate.Dto.IsStandard || SelectedRate.Dto.Id is not { } id)
            {
                StatusMessage = $"{SelectedRate.RateText} is a standard GST rate - it is always offered and cannot be changed.";
                return;
            }

            EditingRateId = id;
            // "0.##" shows 7.50 as "7.5" and 5.00 as "5", so the text parses back through
            // ParseRate to the same value.
            NewRateText = SelectedRate.Dto.RatePercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            NewDescription = SelectedRate.Dto.Description ?? string.Empty;
            NewIsActive = SelectedRate.Dto.IsActive;
            FormTitle = "Edit GST Rate - " + SelectedRate.RateText;
            // This is set last so the tracker's starting point includes the fields filled in
            // above.
            IsCreateMode = true;
        }

        [RelayCommand]
        public void CancelEdit()
        {
            IsCreateMode = false;
            EditingRateId = null;
            FormTitle = "Add GST Rate";
        }

        [RelayCommand]
        public async Task SaveRateAsync()
        {
            if (BranchMasters.FromHq) { StatusMessage = BranchMasters.Message; return; }

            var companyId = GetCompanyId();
            if (companyId == Guid.Empty) return;

            var rate = ParseRate(NewRateText, out var error);
            // Nothing is sent until the text parses; the portal warning does not stop a save.
            if (rate is null) { StatusMessage = error; return; }

            IsLoading = true;

            try
            {
                var description = string.IsNullOrWhiteSpace(NewDescription) ? null : NewDescription.Trim();
                var saved = await _client.Inventory.SaveGstRateAsync(companyId,
                    new SaveGstTaxRateCommand(companyId, EditingRateId, rate.Value, description,
                        EditingRateId is null || NewIsActive));

                // The editor is closed before reloading so a failed reload still leaves it closed,
                // but a failed save keeps the form and the user's input.
                CancelEdit();
                await LoadRatesAsync();

                // Selects the rate that was just saved, whichever of add and edit it came from.
                SelectedRate = Rates.FirstOrDefault(r => r.Dto.Id == saved.Id);

                // An inactive rate stays out of the stock item choices, so it only shows on items
                // that already carry it.
                StatusMessage = $"Saved GST rate {saved.RatePercent:0.##}%. It is offered in the stock item screen" +
                    (saved.IsActive ? "" : " only for items that already have it") + ".";
            }
            catch (System.Exception ex)
            {
                StatusMessage = "Save failed: " + ex.Message;
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        public async Task DeleteRateAsync()
        {
            if (BranchMasters.FromHq) { StatusMessage = BranchMasters.Message; return; }

            if (SelectedRate is null) return;

            if (SelectedRate.Dto.IsStandard || SelectedRate.Dto.Id is not { } id)
            {
                StatusMessage = $"{SelectedRate.RateText} is a standard GST rate and cannot be deleted.";
                return;
            }

            // A rate in use by stock items is refused here, before any server call; making it
            // inactive is the way to retire it.
            if (SelectedRate.Dto.ItemCount > 0)
            {
                StatusMessage = $"{SelectedRate.Dto.ItemCount} stock item(s) have {SelectedRate.RateText}, so it cannot be deleted. Edit it and mark it inactive instead.";
                return;
            }

            var companyId = GetCompanyId();
            if (companyId == Guid.Empty) return;

            IsLoading = true;

            try
            {
                await _client.Inventory.DeleteGstRateAsync(companyId, id);
                // The row is removed locally rather than reloaded, so GstRateChoices keeps the
                // deleted rate until the next load.
                Rates.Remove(SelectedRate);
                SelectedRate = null;
                StatusMessage = "GST rate deleted.";
            }
            catch (System.Exception ex)
            {
                StatusMessage = "Delete failed: " + ex.Message;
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

    /// <summary>
    ///     One row on the GST Rates grid, so the rate and its CGST/SGST split read the way a person
    ///     thinks of them.
    /// </summary>
    public sealed class GstRateRow
    {
        public GstRateRow(GstTaxRateDto dto)
        {
            Dto = dto;
        }

        public GstTaxRateDto Dto { get; }

        public string RateText => $"{Dto.RatePercent:0.##}%";

        /// <summary>CGST + SGST / total.</summary>
        public string SplitText => $"{Dto.RatePercent / 2:0.###}% + {Dto.RatePercent / 2:0.###}% / {Dto.RatePercent:0.##}%";

        public string Description => Dto.Description ?? string.Empty;

        public string TypeText => Dto.IsStandard ? "Standard" : "Added";

        public int ItemCount => Dto.ItemCount;

        /// <summary>
        /// The two spaces set the portal note apart from the Active or Inactive word.
        /// </summary>
        public string StatusText => (Dto.IsActive ? "Active" : "Inactive") +
            (Dto.AcceptedByPortal ? "" : "  (not accepted by the GST portal)");
    }
}
