/*
 * Backs a screen that lists a company's stock items, shows the bills of materials (formulas) of
 * the selected item, and lets the user create, delete, import and template them. InitializeAsync
 * fills StockItems and selects the first one, and that selection change starts LoadBomsAsync. Each
 * command that changes data reloads the BOM list when it succeeds. Every remote call needs the
 * company id from settings, is wrapped by IsLoading, and reports through ErrorMessage or
 * StatusMessage. Importing, opening the create dialog, saving and deleting stop with
 * BranchMasters.Message while BranchMasters.FromHq is set.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.Views;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Masters;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Inventory.Commands;
using BranoRel.Application.Features.Inventory.Dtos;
using System.Linq;

namespace ElraTro.Desktop.App.ViewModels;

public partial class BomMasterViewModel : ViewModelBase
{
    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;

    /// <summary>
    /// Shared by every async command; the generated setter also raises a change for IsNotBusy so
    /// bindings to it follow.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotBusy))] private bool _isLoading;
    public bool IsNotBusy => !IsLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _statusMessage;

    /// <summary>
    /// The same collection instance is handed to each component row as Choices, so an item added
    /// here shows up in every picker at once.
    /// </summary>
    public ObservableCollection<StockItemDto> StockItems { get; } = [];

    [ObservableProperty] private StockItemDto? _selectedStockItem;

    public ObservableCollection<BomDto> Boms { get; } = [];
    [ObservableProperty] private BomDto? _selectedBom;

    /* Create dialog */
    [ObservableProperty] private bool _isCreateDialogOpen;
    /// <summary>
    /// The bare default has no leading space, so OnNewBomOutputItemChanged leaves it as it is.
    /// </summary>
    [ObservableProperty] private string _newBomName = "Standard Formula";
    [ObservableProperty] private StockItemDto? _newBomOutputItem;
    [ObservableProperty] private decimal _newBomOutputQuantity = 1m;
    [ObservableProperty] private bool _newBomIsDefault = true;

    public ObservableCollection<BomComponentInputModel> NewBomComponents { get; } = [];

    public BomMasterViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    partial void OnSelectedStockItemChanged(StockItemDto? value)
    {
        // The load runs without being awaited; LoadBomsAsync catches its own errors. Clearing the
        // selection leaves the current Boms list in place.
        if (value is not null) _ = LoadBomsAsync(value.Id);
    }

    partial void OnNewBomOutputItemChanged(StockItemDto? value)
    {
        if (value is null) return;
        // Only a blank name or one ending in " Standard Formula" is replaced, so a name the user
        // typed survives. Example: "Bread Standard Formula" becomes "Cake Standard Formula" when
        // the output changes to Cake.
        if (string.IsNullOrWhiteSpace(NewBomName) || NewBomName.EndsWith(" Standard Formula", StringComparison.Ordinal))
            NewBomName = value.Name + " Standard Formula";
    }

    [RelayCommand]
    public async Task CreateItem(object? request)
    {
        var company = GetCompanyId();
        if (company == Guid.Empty) return;
        // Any other argument leaves Text and Target null, so the item is created without prefilled
        // text and the switch below matches no case.
        var create = request as SearchCreateRequest;
        var created = await QuickMasterWindow.CreateItemAsync(_client, company, create?.Text, StockItems);
        if (created is null) return;
        // Checked by Id so that an item already in the list is not added twice.
        if (StockItems.All(s => s.Id != created.Id)) StockItems.Add(created);
        // Target is either a string tag or the component row itself. "output" fills the dialog's
        // finished item, and "browse" selects the item, which loads its BOMs.
        switch (create?.Target)
        {
            case "output": NewBomOutputItem = created; break;
            case "browse": SelectedStockItem = created; break;
            case BomComponentInputModel c: c.ComponentItem = created; break;
        }
    }

    /// <summary>
    /// A missing or unparseable "ActiveCompanyId" gives Guid.Empty, and callers treat that as no
    /// company and return without a message.
    /// </summary>
    private Guid GetCompanyId() =>
        Guid.TryParse(_settings.Get<string>("ActiveCompanyId", null), out var id)
            ? id
            : Guid.Empty;

    [RelayCommand]
    public async Task ImportFromExcelAsync()
    {
        var companyId = GetCompanyId();
        if (BranchMasters.FromHq) { ErrorMessage = BranchMasters.Message; return; }
        if (companyId == Guid.Empty) return;
        var path = await FileDialogs.OpenAsync(
            "Import BOMs from Excel / CSV", "Excel or CSV", "xlsx", "csv");
        if (path is null) return;
        ErrorMessage = null;
        StatusMessage = null;
        IsLoading = true;
        try
        {
            var table = SheetIo.Read(path);
            List<BomSheetRow> rows;
            string? problem;
            rows = BomSheet.Parse(table, out problem);
            // Any problem reported by the parser stops the import before the server is called.
            if (problem is not null) { ErrorMessage = problem; return; }

            // Each sheet row becomes exactly one ImportBomRowInput, with its fields in sheet
            // order.
            var imported = await _client.Inventory.ImportBomsAsync(companyId,
                [.. rows.Select(x => new ImportBomRowInput(
                    x.FinishedGoodName, x.BomName, x.OutputQuantity,
                    x.ComponentItemName, x.ComponentQuantity, x.Notes))]);
            // At most 8 warnings are shown. For example, 11 warnings print the first 8 followed by
            // "...and 3 more."
            StatusMessage = $"BOM import: {imported.TotalBomsCreated} new, {imported.TotalBomsUpdated} updated, {imported.TotalComponentsAdded} component line(s)."
                + (imported.Warnings.Count > 0
                    ? " " + string.Join(" ", imported.Warnings.Take(8)) + (imported.Warnings.Count > 8 ? $" ...and {imported.Warnings.Count - 8} more." : "")
                    : "");
            // Refreshes the list only when an item is selected, because the import may have
            // changed its formulas.
            if (SelectedStockItem is not null)
                await LoadBomsAsync(SelectedStockItem.Id);
        }
        catch (Exception ex)
        {
            ErrorMessage = "BOM import failed: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void DownloadBomTemplate() => _ = SaveBomTemplateAsync();

    private async Task SaveBomTemplateAsync()
    {
        var path = await FileDialogs.SaveAsync(
            "Save the BOM import template", "BOM import template.xlsx", "xlsx", "Excel workbook");
        if (path is null) return;
        try
        {
            // The sample values follow the same field order the import maps into
            // ImportBomRowInput: finished good, BOM name, output quantity, component, component
            // quantity, notes.
            SheetIo.Write(path, "BOMs", BomSheet.Headers,
            [
                ["Chapati Pack", "Standard BOM", 10, "Wheat Flour", 2.5, ""],
                ["Chapati Pack", "Standard BOM", 10, "Oil", 0.2, ""],
            ]);
            StatusMessage = "Template saved: " + path
                + ". One row per component; import it again after corrections to update the formula.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not save the template: " + ex.Message;
        }
    }

    [RelayCommand]
    public async Task InitializeAsync()
    {
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var items = await _client.Inventory.GetStockItemsAsync(companyId);
            StockItems.Clear();
            foreach (var i in items) StockItems.Add(i);

            if (StockItems.Count > 0)
            {
                // Setting the selection triggers OnSelectedStockItemChanged, which loads this
                // item's BOMs.
                SelectedStockItem = StockItems[0];
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to load items: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task LoadBomsAsync(Guid? stockItemId = null)
    {
        // An explicit id wins over the selection, so a caller can load BOMs for an item that is
        // not selected yet.
        var targetId = stockItemId ?? SelectedStockItem?.Id;
        if (targetId is null) return;

        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            var boms = await _client.Inventory.GetBomsAsync(companyId, targetId.Value);
            Boms.Clear();
            foreach (var b in boms) Boms.Add(b);

            // Picks the default BOM, otherwise the first one, and null for an empty list.
            SelectedBom = Boms.FirstOrDefault(b => b.IsDefault) ?? Boms.FirstOrDefault();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to load BOMs: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void CloseCreateDialog()
    {
        IsCreateDialogOpen = false;
    }

    [RelayCommand]
    public void OpenCreateDialog()
    {
        if (BranchMasters.FromHq) { ErrorMessage = BranchMasters.Message; return; }
        ErrorMessage = null;
        if (StockItems.Count == 0)
        {
            ErrorMessage = "Create the finished item and its raw materials in Stock Items first, then build its formula here.";
            return;
        }
        // The dialog is reset on every open. With no selection the name starts empty.
        NewBomName = SelectedStockItem is not null ? SelectedStockItem.Name + " Standard Formula" : string.Empty;
        NewBomOutputItem = SelectedStockItem;
        NewBomOutputQuantity = 1m;
        // True when there is no selected item or it has no BOMs yet, so an item's first formula
        // starts as the default.
        NewBomIsDefault = SelectedStockItem is null || Boms.Count == 0;

        NewBomComponents.Clear();
        // The dialog starts with one blank component row whose quantity is 1.
        NewBomComponents.Add(new BomComponentInputModel { Choices = StockItems, Quantity = 1m });

        IsCreateDialogOpen = true;
    }

    [RelayCommand]
    public void AddComponentToNewBom()
    {
        NewBomComponents.Add(new BomComponentInputModel { Choices = StockItems, Quantity = 1m });
    }

    [RelayCommand]
    public void RemoveComponentFromNewBom(BomComponentInputModel? model)
    {
        if (model is not null) NewBomComponents.Remove(model);
    }

    [RelayCommand]
    public async Task SaveNewBomAsync()
    {
        if (BranchMasters.FromHq) { ErrorMessage = BranchMasters.Message; return; }
        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        var output = NewBomOutputItem;
        if (output is null)
        {
            ErrorMessage = "Choose the finished item this formula makes.";
            return;
        }
        if (string.IsNullOrWhiteSpace(NewBomName))
        {
            ErrorMessage = "Give the formula a name.";
            return;
        }

        // Rows with no item chosen have Guid.Empty and are dropped without a message.
        var comps = NewBomComponents
            .Where(c => c.ComponentStockItemId != Guid.Empty)
            .ToList();
        if (comps.Count == 0)
        {
            ErrorMessage = "Choose at least one component (raw material) for the formula.";
            return;
        }
        // An item cannot appear among its own ingredients.
        if (comps.Any(c => c.ComponentStockItemId == output.Id))
        {
            ErrorMessage = output.Name + " cannot be a component of its own formula.";
            return;
        }
        if (comps.Any(c => c.Quantity <= 0m))
        {
            ErrorMessage = "Every component needs a quantity above zero.";
            return;
        }
        // Groups rows by item and reports the first repeated one. Example: two Flour rows of 2 and
        // 0.5 are refused, and the user is asked to enter 2.5 on one line.
        var repeated = comps.GroupBy(c => c.ComponentStockItemId).FirstOrDefault(g => g.Count() > 1);
        if (repeated is not null)
        {
            ErrorMessage = repeated.First().ComponentStockItemName + " is listed twice - put its total quantity on one line.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // The name is trimmed, and an output quantity of zero or less is sent as 1.
            var cmd = new CreateStockItemBomCommand(
                companyId,
                output.Id,
                NewBomName.Trim(),
                NewBomOutputQuantity > 0 ? NewBomOutputQuantity : 1m,
                [.. comps.Select(c => new CreateBomComponentInput(
                    c.ComponentStockItemId, c.Quantity, c.Notes))],
                NewBomIsDefault);

            var createdBom = await _client.Inventory.CreateBomAsync(companyId, output.Id, cmd);
            StatusMessage = $"Formula '{createdBom.Name}' saved for {output.Name}.";
            IsCreateDialogOpen = false;
            // Switches the view to the item the formula belongs to. If the item is not in
            // StockItems, the current selection is kept.
            SelectedStockItem = SelectedStockItem?.Id == output.Id
                ? SelectedStockItem
                : StockItems.FirstOrDefault(i => i.Id == output.Id) ?? SelectedStockItem;
            // Needed because reassigning the same selected item raises no change, so the hook
            // would not reload the list.
            await LoadBomsAsync(output.Id);
        }
        catch (Exception ex)
        {
            // Formats the exception through ErpApi.Friendly instead of using its raw message.
            ErrorMessage = "The formula could not be saved: " + ElraTro.Desktop.Client.ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task DeleteBomAsync(BomDto? bom)
    {
        if (BranchMasters.FromHq) { ErrorMessage = BranchMasters.Message; return; }
        // Without an argument, the selected BOM is deleted.
        if (bom is null) bom = SelectedBom;

        // A selected stock item is required because the list is reloaded for it after the delete.
        if (bom is null || SelectedStockItem is null) return;

        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) return;

        IsLoading = true;
        ErrorMessage = null;
        try
        {
            await _client.Inventory.DeleteBomAsync(companyId, bom.Id);
            StatusMessage = $"Deleted BOM '{bom.Name}'.";
            await LoadBomsAsync(SelectedStockItem.Id);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Failed to delete BOM: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }
}
