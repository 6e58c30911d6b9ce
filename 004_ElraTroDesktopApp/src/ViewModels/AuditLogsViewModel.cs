/*
 * Loads a company's audit history from the client API into one of two views: per-change rows with
 * a major-change summary, or a page of raw audit records. The active company comes from the
 * settings store, and without one a load does nothing. Entity, action, date and major-change
 * filters feed each request. Switching the view reloads, and changing the major-change filters
 * reloads only while the changes view is shown. Each load refreshes the entity picker first,
 * keeping the earlier pick when it is still offered.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BranoRel.Application.Features.AuditLogs.Dtos;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Settings;

namespace ElraTro.Desktop.App.ViewModels
{
    public partial class AuditLogsViewModel : ViewModelBase
    {
        private readonly IElraTroClient _client;
        private readonly ISettingsStore _settings;
        private readonly MainWindowViewModel _mainViewModel;

        // Every entity the active company has audit entries for, so the picker can narrow
        // the list to one entity.
        [ObservableProperty] private ObservableCollection<string> _entityNames = new();
        [ObservableProperty] private string? _selectedEntity;
        [ObservableProperty] private string? _selectedAction;
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private string _statusMessage;
        [ObservableProperty] private ObservableCollection<AuditLogEntryDto> _logs = new();

        // Switches between the list of changes and the raw audit records.
        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowRecords), nameof(ShowChangesChoice), nameof(ShowRecordsChoice))]
        private bool _showChanges = true;

        // The trail: one line per change.
        [ObservableProperty] private ObservableCollection<AuditChangeRow> _changes = new();
        /// <summary>
        /// Derived only from ShowChanges, whose attribute raises the change notice for this
        /// property too.
        /// </summary>
        public bool ShowRecords => !ShowChanges;

        // Two-way facade over the one property for the radio buttons; the setter ignores the
        // false fired when the other radio button claims the selection.
        public bool ShowChangesChoice
        {
            get => ShowChanges;
            set
            {
                if (value)
                {
                    ShowChanges = true;
                }
                else
                {
                    // With no argument this raises the notice for the property itself, so the
                    // binding reads the getter back and the button keeps showing the real mode.
                    OnPropertyChanged();
                }
            }
        }
        public bool ShowRecordsChoice
        {
            get => !ShowChanges;
            set
            {
                if (value)
                {
                    ShowChanges = false;
                }
                else
                {
                    OnPropertyChanged();
                }
            }
        }
        [ObservableProperty] private bool _onlyMajor;

        // The percentage a change must reach to count as major; 10 when the choice can't be read.
        public IReadOnlyList<string> MajorPercentChoices { get; } =
            new[] { "10% or more", "25% or more", "50% or more" };

        [ObservableProperty] private string _majorPercentChoice = "10% or more";

        /// <summary>
        /// Takes the text before the first percent sign, so "25% or more" gives "25" and a
        /// threshold of 25.
        /// </summary>
        private decimal MajorPercent =>
            decimal.TryParse(MajorPercentChoice.Split('%')[0], out var percent) ? percent : 10m;

        [ObservableProperty] private DateTime? _fromDate;
        [ObservableProperty] private DateTime? _toDate;
        [ObservableProperty] private string _majorSummary;

        public AuditLogsViewModel(IElraTroClient client, ISettingsStore settings, MainWindowViewModel mainViewModel)
        {
            _client = client;
            _settings = settings;
            _mainViewModel = mainViewModel;
        }

        [RelayCommand]
        public async Task LoadLogsAsync()
        {
            var companyId = GetCompanyId();
            // Returns before IsLoading or StatusMessage change, so with no saved company the
            // screen stays as it was.
            if (companyId == Guid.Empty)
            {
                return;
            }

            IsLoading = true;
            StatusMessage = ShowChanges ? "Loading the changes..." : "Loading audit logs...";
            try
            {
                var names = await _client.AuditLogs.GetEntityNamesAsync(companyId);
                var previouslySelected = SelectedEntity;
                // The picker gets a new collection, so the selection is captured first and
                // restored below only if the name is still in the list.
                EntityNames = new ObservableCollection<string>(names);

                // Switching between the two views must not strip the entity someone picked.
                if (previouslySelected is not null && names.Contains(previouslySelected))
                {
                    SelectedEntity = previouslySelected;
                }

                // Only the calendar date is kept, and the time of day is dropped; an empty picker
                // sends no bound.
                DateOnly? from = FromDate is { } f ? DateOnly.FromDateTime(f) : null;
                DateOnly? to = ToDate is { } t ? DateOnly.FromDateTime(t) : null;

                if (ShowChanges)
                {
                    var trail = await _client.AuditLogs.GetChangesAsync(companyId, from, to, SelectedEntity,
                        onlyMajor: OnlyMajor, majorPercent: MajorPercent);
                    Changes = new ObservableCollection<AuditChangeRow>(trail.Items.Select(c => new AuditChangeRow(c)));
                    // Picks the plural ending by count: 1 gives "1 major change", and 0 or 3 give
                    // "0 major changes" or "3 major changes".
                    MajorSummary = $"{trail.MajorCount} major change{(trail.MajorCount == 1 ? "" : "s")}";
                    // Truncated comes from the server's result, and the shown count is whatever
                    // rows came back.
                    StatusMessage = trail.Truncated
                        ? $"Showing the most recent {Changes.Count} changes - narrow the dates or pick an entity to see older ones."
                        : $"Loaded {Changes.Count} changes.";
                }
                else
                {
                    // Always passes null and the fixed values 1 and 100, and then shows only the
                    // items returned in this one response.
                    var response = await _client.AuditLogs.GetAuditLogsAsync(
                        companyId, null, SelectedEntity, SelectedAction, from, to, 1, 100);
                    Logs = new ObservableCollection<AuditLogEntryDto>(response.Items);
                    StatusMessage = $"Loaded {Logs.Count} audit records.";
                }
            }
            catch (Exception ex)
            {
                // Any failure, in either branch or while fetching entity names, becomes status
                // text instead of propagating to the fire-and-forget callers below.
                StatusMessage = "Error: " + ex.Message;
            }
            finally
            {
                // Runs on success and on failure, so the busy flag never stays set.
                IsLoading = false;
            }
        }

        // The two views answer different questions, so a mode switch redoes the search.
        partial void OnShowChangesChanged(bool value) => LoadLogsAsync();
        /// <summary>
        /// The major-change filters only shape the changes request, so the records view is not
        /// refetched when they change.
        /// </summary>
        partial void OnOnlyMajorChanged(bool value)
        {
            if (ShowChanges)
            {
                LoadLogsAsync();
            }
        }
        partial void OnMajorPercentChoiceChanged(string value)
        {
            if (ShowChanges)
            {
                LoadLogsAsync();
            }
        }

        [RelayCommand]
        public void Back()
        {
            _mainViewModel.NavigateToDashboard();
        }

        /// <summary>
        /// A missing setting maps to Guid.Empty, which LoadLogsAsync treats as having no active
        /// company.
        /// </summary>
        private Guid GetCompanyId()
        {
            var savedId = _settings.Get<Guid?>("ActiveCompanyId", null);
            return savedId ?? Guid.Empty;
        }
    }
}
