using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BranoRel.Application.Abstractions.Contracts;
using BranoRel.Application.Features.Inventory.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

public partial class BomMasterViewModel : ObservableObject
{
    private readonly IStockModuleService _inventoryService;

    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private StockItemDto? _selectedStockItem;

    public ObservableCollection<StockItemDto> StockItems { get; } = [];
    public IRelayCommand DownloadBomTemplateCommand { get; }
    public IAsyncRelayCommand ImportFromExcelCommand { get; }
    public IRelayCommand OpenCreateDialogCommand { get; }
    public IAsyncRelayCommand<object?> CreateItemCommand { get; }

    public ObservableCollection<BomDto> Boms { get; } = [];
    [ObservableProperty] private BomDto? _selectedBom;

    [ObservableProperty] private bool _isCreateDialogOpen;
    [ObservableProperty] private StockItemDto? _newBomOutputItem;
    /// <summary>
    /// These are the defaults the create form starts with, one output unit marked as default.
    /// </summary>
    [ObservableProperty] private string _newBomName = "Standard Recipe";
    [ObservableProperty] private decimal _newBomOutputQuantity = 1m;
    [ObservableProperty] private bool _newBomIsDefault = true;
    /// <summary>
    /// Each component row carries its own Choices list, so the item picker can differ from row to
    /// row.
    /// </summary>
    public ObservableCollection<BomComponentInputModel> NewBomComponents { get; } = [];
    public IRelayCommand AddComponentToNewBomCommand { get; }
    public IRelayCommand<BomComponentInputModel?> RemoveComponentFromNewBomCommand { get; }
    public IAsyncRelayCommand SaveNewBomCommand { get; }
    public IRelayCommand CloseCreateDialogCommand { get; }
    /// <summary>
    /// The command takes a nullable BomDto, so it can be run with no BOM selected.
    /// </summary>
    public IAsyncRelayCommand<BomDto?> DeleteBomCommand { get; }

    [ObservableProperty] private StockItemDto? _parentItem;
    /// <summary>
    /// This starts at 1, matching the new BOM output quantity default.
    /// </summary>
    [ObservableProperty] private decimal _bomQuantity = 1m;

    public BomMasterViewModel(IStockModuleService inventoryService)
    {
        _inventoryService = inventoryService;
        DownloadBomTemplateCommand = new RelayCommand(() => { });
        ImportFromExcelCommand = new AsyncRelayCommand(ImportFromExcelAsync);
        OpenCreateDialogCommand = new RelayCommand(() => { });
        CreateItemCommand = new AsyncRelayCommand<object?>(CreateItemAsync);
        AddComponentToNewBomCommand = new RelayCommand(() => { });
        RemoveComponentFromNewBomCommand = new RelayCommand<BomComponentInputModel?>(_ => { });
        SaveNewBomCommand = new AsyncRelayCommand(() => Task.CompletedTask);
        CloseCreateDialogCommand = new RelayCommand(() => { });
        DeleteBomCommand = new AsyncRelayCommand<BomDto?>(_ => Task.CompletedTask);
    }

    private Task ImportFromExcelAsync()
    {
        return Task.CompletedTask;
    }

    private Task CreateItemAsync(object? param)
    {
        return Task.CompletedTask;
    }
}

public partial class BomComponentInputModel : ObservableObject
{
    [ObservableProperty] private IEnumerable<StockItemDto> _choices = [];
    [ObservableProperty] private StockItemDto? _componentItem;
    [ObservableProperty] private decimal _quantity;
}
