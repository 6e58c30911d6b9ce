using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.Client;

namespace ElraTro.Desktop.App.ViewModels;

public partial class BillListViewModel : ObservableObject
{
    private readonly IApiClient _apiClient;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isError;
    [ObservableProperty] private bool _selectAll = true;
    [ObservableProperty] private bool _isSiteWeb;

    /// <summary>
    /// The setter is private and goes through SetProperty, so only this class changes the text
    /// while bound views are still told when it does.
    /// </summary>
    private string _selectionText = "0 Bills Selected";
    public string SelectionText
    {
        get => _selectionText;
        private set => SetProperty(ref _selectionText, value);
    }

    [ObservableProperty] private string? _selectedVoucherType;
    [ObservableProperty] private string _selectedPeriod = "This Month";

    [ObservableProperty] private BillListRow? _selectedRow;

    public ObservableCollection<BillListRow> Rows { get; } = [];
    /// <summary>
    /// The first entry becomes the initial voucher type, so changing the order changes the default
    /// filter.
    /// </summary>
    public List<string> VoucherTypeOptions { get; } = ["Quick View Vouchers", "Sales", "Purchase", "Receipt", "Payment", "Sales Return", "Purchase Return", "Debit Note", "Credit Note", "Delivery Note", "Receipt Note", "Material Issue", "Stock Journal", "JobCard"];
    public List<string> PeriodOptions { get; } = ["This Month", "Previous Month", "Today", "Yesterday", "This Quarter", "Previous Quarter", "This Year", "Previous Year"];

    public IRelayCommand<BillListRow?> OpenBillCommand { get; }
    public IAsyncRelayCommand ShareSelectedCommand { get; }
    public IAsyncRelayCommand PreviewSelectedCommand { get; }
    public IAsyncRelayCommand PrintSelectedCommand { get; }
    public IRelayCommand CloseCommand { get; }

    public BillListViewModel(IApiClient apiClient)
    {
        _apiClient = apiClient;

        // The parameter is nullable, so a handler here must allow the command to run with no row.
        OpenBillCommand = new RelayCommand<BillListRow?>(_ => { });
        ShareSelectedCommand = new AsyncRelayCommand(ShareSelectedAsync);
        PreviewSelectedCommand = new AsyncRelayCommand(PreviewSelectedAsync);
        PrintSelectedCommand = new AsyncRelayCommand(PrintSelectedAsync);
        CloseCommand = new RelayCommand(() => { });

        // This writes the backing field, so setting the default raises no change notification and
        // runs no generated change hooks. The list is never empty, so the value is never null
        // here.
        _selectedVoucherType = VoucherTypeOptions.FirstOrDefault();
    }

    private Task ShareSelectedAsync()
    {
        return Task.CompletedTask;
    }

    private Task PreviewSelectedAsync()
    {
        return Task.CompletedTask;
    }

    private Task PrintSelectedAsync()
    {
        return Task.CompletedTask;
    }
}

public partial class BillListRow : ObservableObject
{
    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// These are init-only, so a row's bill data is fixed once it is created and only IsSelected
    /// can change afterwards.
    /// </summary>
    public bool IsCancelled { get; init; }
    public string Date { get; init; } = string.Empty;
    public string Number { get; init; } = string.Empty;
    public string Party { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public string StatusText { get; init; } = string.Empty;
}
