/*
 * Holds the editable mapping for one GP/P&L report head and saves it through the client: which
 * account groups and ledgers feed the head, plus a note. The constructor copies the head's details
 * from the DTO and fills the pick lists. It then looks up the DTO's saved group and ledger ids in
 * those lists. The add and remove commands edit the mapped lists. SaveAsync sends them as a
 * one-item update request and raises ConfigurationSaved on success, while ResetAsync clears
 * everything and saves that empty state.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client.Apis;
using BranoRel.Application.Features.Reports.Dtos;
using System;
using System.Collections.Generic;

namespace ElraTro.Desktop.App.ViewModels
{
    public partial class GpPlHeadItemViewModel : ObservableObject
    {
        private readonly IElraTroClient _client;
        private readonly Guid _companyId;

        public string HeadKey { get; }
        public string DisplayName { get; }
        public string Section { get; }
        public string CalculationLogicNote { get; }
        public bool IsConfigurable { get; }

        /// <summary>Human-readable section label for badge display.</summary>
        public string SectionBadgeLabel => SectionLabel(Section);

        /// <summary>
        /// Turns a section code into badge text. Any unrecognised value, null included, falls to
        /// the discard arm and is returned unchanged, so "EighthPart" would show as "EighthPart".
        /// </summary>
        public static string SectionLabel(string section) => section switch
        {
            "FirstPart"   => "Trading & GP",
            "SecondPart"  => "Exclusive Cost",
            "ThirdPart"   => "Group Cost",
            "FourthPart"  => "Net Profit",
            "FifthPart"   => "Repayment & Tax Paid",
            "SixthPart"   => "Net Effect",
            "SeventhPart" => "Margins",
            _             => section
        };

        public string DefaultMappingNote { get; }
        public bool HasDefaultMappingNote => !string.IsNullOrWhiteSpace(DefaultMappingNote);

        /// <summary>Fires after a save or reset so the parent can reload preview immediately.</summary>
        public event Action? ConfigurationSaved;


        [ObservableProperty]
        private PickerItem _selectedAccountGroup;

        [ObservableProperty]
        private PickerItem _selectedLedger;

        [ObservableProperty]
        private string _note = string.Empty;

        [ObservableProperty]
        private bool _isSaving;

        [ObservableProperty]
        private bool _isSaved;

        [ObservableProperty]
        private string? _errorMessage;

        public ObservableCollection<PickerItem> AvailableAccountGroups { get; } = new();
        public ObservableCollection<PickerItem> AvailableLedgers { get; } = new();
        public ObservableCollection<PickerItem> MappedAccountGroups { get; } = new();
        public ObservableCollection<PickerItem> MappedLedgers { get; } = new();

        public GpPlHeadItemViewModel(
            GpPlHeadConfigDto dto,
            IEnumerable<PickerItem> accountGroups,
            IEnumerable<PickerItem> ledgers,
            IElraTroClient client,
            Guid companyId)
        {
            _client = client;
            _companyId = companyId;

            HeadKey = dto.HeadKey;
            DisplayName = dto.DisplayName;
            Section = dto.Section;
            CalculationLogicNote = dto.CalculationLogicNote;
            DefaultMappingNote = dto.DefaultMappingNote;
            IsConfigurable = dto.IsConfigurable;

            // The editable note starts from the calculation logic note, not DefaultMappingNote.
            // Null becomes empty so the text binding gets a string.
            Note = dto.CalculationLogicNote ?? string.Empty;

            foreach (var ag in accountGroups)
                AvailableAccountGroups.Add(ag);

            foreach (var l in ledgers)
                AvailableLedgers.Add(l);

            // The mapped lists receive the same PickerItem instances held in the available lists,
            // which lets the remove commands work on them. A saved id with no matching available
            // item is skipped and so is left out of the next save.
            foreach (var gid in dto.AccountGroupIds)
            {
                var match = AvailableAccountGroups.FirstOrDefault(g => g.Id == gid);
                if (match != null)
                    MappedAccountGroups.Add(match);
            }

            foreach (var lid in dto.LedgerIds)
            {
                var match = AvailableLedgers.FirstOrDefault(l => l.Id == lid);
                if (match != null)
                    MappedLedgers.Add(match);
            }
        }

        [RelayCommand]
        public void AddAccountGroup()
        {
            // Duplicates are detected by Id, so adding an already mapped group a second time
            // changes nothing.
            if (SelectedAccountGroup != null && !MappedAccountGroups.Any(g => g.Id == SelectedAccountGroup.Id))
                MappedAccountGroups.Add(SelectedAccountGroup);
        }

        [RelayCommand]
        public void RemoveAccountGroup(PickerItem item)
        {
            // Removal uses PickerItem equality on the instance passed in by the bound command.
            if (item != null)
                MappedAccountGroups.Remove(item);
        }

        [RelayCommand]
        public void AddLedger()
        {
            if (SelectedLedger != null && !MappedLedgers.Any(l => l.Id == SelectedLedger.Id))
                MappedLedgers.Add(SelectedLedger);
        }

        [RelayCommand]
        public void RemoveLedger(PickerItem item)
        {
            if (item != null)
                MappedLedgers.Remove(item);
        }

        [RelayCommand]
        public async Task SaveAsync()
        {
            // A non-configurable head returns without setting an error or raising the event.
            if (!IsConfigurable) return;

            IsSaving = true;
            ErrorMessage = null;
            try
            {
                // The list carries a single request. A whitespace-only note is sent as null, and
                // the last three arguments are always null here.
                var reqList = new List<UpdateGpPlHeadConfigRequest>
                {
                    new UpdateGpPlHeadConfigRequest(
                        HeadKey,
                        MappedAccountGroups.Select(g => g.Id).ToList(),
                        MappedLedgers.Select(l => l.Id).ToList(),
                        string.IsNullOrWhiteSpace(Note) ? null : Note,
                        null,
                        null,
                        null)
                };

                await _client.ReportConfigurations.UpdateGpPlConfigAsync(_companyId, reqList);
                // Nothing in this class sets IsSaved back to false, so it stays true after later
                // edits.
                IsSaved = true;
                ConfigurationSaved?.Invoke();
            }
            catch (Exception ex)
            {
                // On failure, the edited lists stay as they are and ConfigurationSaved is not
                // raised. Only the exception message reaches the view.
                ErrorMessage = ex.Message;
            }
            finally
            {
                // Runs on both success and failure, so the busy flag never stays stuck on.
                IsSaving = false;
            }
        }

        [RelayCommand]
        public async Task ResetAsync()
        {
            if (!IsConfigurable) return;
            // The lists are cleared before the save is attempted. If the save then fails, the view
            // shows empty mappings while the server keeps the previous ones.
            MappedAccountGroups.Clear();
            MappedLedgers.Clear();
            Note = string.Empty;
            // Reset relies on SaveAsync to raise ConfigurationSaved, so the parent reloads after a
            // reset as well.
            await SaveAsync();
        }
    }
}
