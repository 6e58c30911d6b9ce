using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Client;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The By Entry / By Item Matrix tabs that enter and review daily produced
/// quantity &amp; value per entry group.
/// </summary>
public partial class DailyProductionViewModel : ViewModelBase
{
    public IRelayCommand CloseCommand { get; }

    public DailyProductionViewModel()
    {
        CloseCommand = new RelayCommand(() =>
            ElraTro.Desktop.App.ViewModels.ViewModelNavigator.TryClose(
                Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime));

        // Entry starts as key-only while the matrix starts with all items.
        EntryKeyOnly = true;
        MatrixKeyOnly = false;
        Year = DateTime.Today.Year;

        // Fire-and-forget; IsLoading stays true until InitAsync finishes, on success or failure.
        _ = InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            var groups = await CloudCatalog.GetEntryGroupsAsync();
            ItemGroups = new ObservableCollection<PickerItem>(
                groups.Select(g => new PickerItem(g.Name, g.Id)));
            OnPropertyChanged(nameof(ItemGroups));
            // Year 2000 only supplies a date for the month name; the name follows the current UI
            // culture.
            Months = Enumerable.Range(1, 12)
                .Select(m => new ChoiceItem<int>(m,
                    new DateTime(2000, m, 1).ToString("MMMM", CultureInfo.CurrentUICulture)))
                .ToList();
            OnPropertyChanged(nameof(Months));
            // Months is indexed 0–11, so the 1-based month number is shifted down by one.
            SelectedMonth = Months[DateTime.Today.Month - 1];
            OnPropertyChanged(nameof(SelectedMonth));
            // One entry per year from 2021 to the current year, newest first; in 2025 the count is
            // 5, giving 2025 to 2021.
            Years = Enumerable.Range(2021, DateTime.Today.Year - 2020)
                .Reverse().ToList();
            OnPropertyChanged(nameof(Years));

            // The By Item Matrix tab renders on open with the current
            // month/year.
            await LoadMatrixAsync();
            StatusMessage = ItemGroups.Count == 0 ? "No entry groups found." : "";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [ObservableProperty]
    private int selectedTab;

    public DateTime? EntryDate { get; set; } = DateTime.Today;

    public ObservableCollection<PickerItem> ItemGroups { get; private set; } = new();
    public PickerItem? EntryGroup { get; set; }
    public bool EntryKeyOnly { get; set; }

    partial void OnMatrixKeyOnlyChanged(bool newValue)
    {
        _ = LoadMatrixAsync();
    }

    private bool _hasLoadedStockTake;

    partial void OnSelectedTabChanged(int newValue)
    {
        // Tab index 7 triggers a one-off load; the flag is set before the call so repeated
        // switches never start a second load.
        if (newValue == 7 && !_hasLoadedStockTake)
        {
            _hasLoadedStockTake = true;
            _ = LoadStockTakeAsync();
        }
    }

    [RelayCommand]
    private async Task SaveEntryAsync()
    {
        if (EntryGroup == null) throw new InvalidOperationException("Pick an entry group.");
        // Captured before the await so the reset below follows the key-only choice as it was when
        // saving began.
        var entered = EntryKeyOnly;
        await CloudCatalog.SaveDailyProductionAsync(
            EntryDate!.Value, EntryGroup.Id, EntryKeyOnly, EntryTotalQty, EntryTotalValue);      if (entered)
        {
            EntryTotalQty = 0;
            OnPropertyChanged(nameof(EntryTotalQty));
        }
        StatusMessage = "Saved.";
        await LoadEntryAsync();
    }

    public decimal EntryTotalQty { get; set; }
    public decimal EntryTotalValue { get; set; }
    public IReadOnlyList<ChoiceItem<int>> Months { get; private set; } = Array.Empty<ChoiceItem<int>>();

    public ChoiceItem<int>? SelectedMonth { get; set; }

    public IReadOnlyList<int> Years { get; private set; } = Array.Empty<int>();
    public int Year { get; set; }

    [ObservableProperty]
    private bool matrixKeyOnly;

    [RelayCommand]
    private async Task LoadMatrixAsync()
    {
        // Does nothing until InitAsync has set a month, so a key-only toggle before that loads
        // nothing.
        if (SelectedMonth == null) return;
        var grid = await CloudCatalog.GetMatrixAsync(SelectedMonth.Value, Year, MatrixKeyOnly);
        WebViewGridHelper.ApplyMansonGrid(grid, Avalonia.Media.Color.FromRgb(68,85,68), null);
        // The grand total is reset to 0 after every matrix load.
        MatrixGrandTotal = 0;
        OnPropertyChanged(nameof(MatrixGrandTotal));
    }

    public decimal MatrixGrandTotal { get; set; }
    public string ColumnTotalsText { get; } = "";
    public string? StatusMessage { get; set; }
    public bool IsLoading { get; set; } = true;
}
