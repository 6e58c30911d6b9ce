using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Data.Converters;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Printing;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Designer.Layouts;
using BranoRel.Application.Features.Inventory.Dtos;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// Barcode Printing - print labels straight from the item barcodes you already hold.
///
/// Choose a designed label, build a list of items and how many labels each one
/// gets, and press Print.
///
/// The list can be filled by picking items here, or by coming here from a
/// purchase.
/// </summary>
public partial class BarcodePrintingViewModel : ViewModelBase
{
    private const string DefaultPrinterChoice = "(Windows default printer)";

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private DesignedLayoutChoice? _selectedLabel;
    [ObservableProperty] private string? _printerName;

    /// <summary>Shows the designer - the view handles it.</summary>
    public Action? ShowDesigner { get; set; }

    /// <summary>
    /// The active Barcode Label designs the user can print with, by name.
    /// </summary>
    public ObservableCollection<DesignedLayoutChoice> Labels { get; } = new();

    [ObservableProperty] private bool _hasLabels = true;
    [ObservableProperty] private string _paperText = string.Empty;

    /// <summary>
    /// The Windows default printer, then the printers installed on this PC.
    /// </summary>
    public ObservableCollection<string> Printers { get; } = new();

    /// <summary>
    /// Every stock item, for the picker.
    /// </summary>
    public ObservableCollection<StockItemDto> StockItems { get; } = new();

    /// <summary>
    /// The list being printed. One row per item, with how many labels that item
    /// gets. Edit the count right here.
    /// </summary>
    public ObservableCollection<BarcodePrintItemModel> PrintItems { get; } = new();

    public BarcodePrintingViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;

        // Each row is subscribed on add and unsubscribed on remove, so edits to a row's count or
        // barcode refresh the summary. Removed rows no longer call back into this view model.
        PrintItems.CollectionChanged += (_, e) =>
        {
            foreach (var line in e.NewItems?.OfType<BarcodePrintItemModel>() ?? Enumerable.Empty<BarcodePrintItemModel>())
                line.PropertyChanged += OnPrintItemChanged;
            foreach (var line in e.OldItems?.OfType<BarcodePrintItemModel>() ?? Enumerable.Empty<BarcodePrintItemModel>())
                line.PropertyChanged -= OnPrintItemChanged;
            Summarize();
        };
    }

    private void OnPrintItemChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Summarize();

    [ObservableProperty] private string _summaryText = "Add items to print labels.";

    /// <summary>Every design's paper, cached so they are fetched once.</summary>
    private readonly Dictionary<Guid, string> _paperById = new();

    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    private Guid GetCompanyId()
    {
        // The company id may be stored as a Guid or as text, so both forms are tried. When neither
        // gives one, Guid.Empty is returned, and callers treat that as "no company open".
        var id = _settings.Get<Guid?>("ActiveCompanyId", null);
        if (id is null && Guid.TryParse(_settings.Get<string>("ActiveCompanyId", null), out var parsed)) id = parsed;
        return id ?? Guid.Empty;
    }

    /// <summary>
    /// Fill the list with a purchase's items - one label for each unit bought.
    /// </summary>
    private IReadOnlyList<(Guid StockItemId, decimal Quantity)>? _purchaseLines;

    /// <summary>
    /// Opens Print Barcodes already holding a purchase's items.
    /// </summary>
    public Task InitializeForPurchaseAsync(IReadOnlyList<(Guid StockItemId, decimal Quantity)> purchaseLines)
    {
        _purchaseLines = purchaseLines;
        return InitializeAsync();
    }

    /// <summary>
    /// Loads printers, items and labels, and the purchase's items when there are any.
    /// </summary>
    [RelayCommand]
    public async Task InitializeAsync()
    {
        // The purchase lines are read and cleared first, so a later plain reload (for example the
        // command run again) starts from an empty purchase and does not refill the list.
        var purchaseLines = _purchaseLines;
        _purchaseLines = null;

        var companyId = GetCompanyId();
        if (companyId == Guid.Empty) { ErrorMessage = "Open a company first."; return; }

        IsLoading = true;
        // While this is set, setting SelectedLabel below does not start its own paper fetch.
        // DescribePaperAsync runs once after the finally block instead.
        _initializing = true;
        ErrorMessage = null;

        try
        {
            Printers.Clear();
            Printers.Add(DefaultPrinterChoice);
            foreach (var printer in InstalledPrinters.List()) Printers.Add(printer);
            var pcPrinter = BarcodeLabelAssignViewModel.PcLabelPrinter(_settings);
            // A printer saved for this PC is kept in the list even when it is not installed now,
            // so that choice still shows as selected.
            if (!string.IsNullOrWhiteSpace(pcPrinter) && !Printers.Contains(pcPrinter)) Printers.Add(pcPrinter);
            PrinterName = string.IsNullOrWhiteSpace(pcPrinter) ? DefaultPrinterChoice : pcPrinter;

            var items = await _client.Inventory.GetStockItemsAsync(companyId, null);
            StockItems.Clear();
            foreach (var item in items) StockItems.Add(item);

            var layouts = (await DesignerApis.ListLayoutsAsync(_client.HttpClient, companyId, "BarcodeLabel"))
                .Where(l => l.IsActive)
                .OrderBy(l => l.Name)
                .ToList();

            Labels.Clear();
            foreach (var layout in layouts) Labels.Add(new DesignedLayoutChoice(layout.Id, layout.Name));
            HasLabels = Labels.Count > 0;

            // Prefers the active layout marked as default for BarcodeLabel, matched without regard
            // to case. Otherwise the first by name is used, or null when there are no labels.
            var def = layouts.FirstOrDefault(l => l.DefaultFor.Contains("BarcodeLabel", StringComparer.OrdinalIgnoreCase));
            SelectedLabel = Labels.FirstOrDefault(c => c.Id == def?.Id) ?? Labels.FirstOrDefault();

            if (purchaseLines is { Count: > 0 })
            {
                PrintItems.Clear();
                // Grouping by id keeps the first item for each id, so duplicate ids in the stock
                // list cannot make ToDictionary throw.
                var byId = StockItems.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
                foreach (var (stockItemId, labels) in BarcodeLabelCounts.FromLines(purchaseLines))
                {
                    // Purchase lines whose item is not in the loaded stock list are dropped
                    // without a message.
                    if (byId.TryGetValue(stockItemId, out var stock)) AddItem(stock, labels);
                }
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not open Print Barcodes: " + ErpApi.Friendly(ex);
        }
        finally
        {
            _initializing = false;
            IsLoading = false;
        }

        // This runs after the finally block, so the paper is described even when loading failed.
        // Then PaperText shows whatever label is selected, or is empty when none is.
        await DescribePaperAsync();
        Summarize();
    }

    /// <summary>
    /// Set while loading, so picking the first label doesn't fetch its paper
    /// before the load is done.
    /// </summary>
    private bool _initializing;

    /// <summary>
    /// So choosing (or changing) a label shows what it prints on.
    /// </summary>
    partial void OnSelectedLabelChanged(DesignedLayoutChoice? value)
    {
        if (!_initializing) _ = DescribePaperAsync();
    }

    /// <summary>
    /// Shows the paper of the selected label in PaperText, fetching the layout once per design id
    /// and then reusing the cached text from _paperById.
    /// </summary>
    private async Task DescribePaperAsync()
    {
        var id = SelectedLabel?.Id;
        if (id is null) { PaperText = string.Empty; return; }

        if (_paperById.TryGetValue(id.Value, out var cached))
        {
            PaperText = cached;
            return;
        }

        try
        {
            var layout = await DesignerApis.GetLayoutAsync(_client.HttpClient, GetCompanyId(), id.Value);
            var paper = BarcodeLabelAssignViewModel.PaperOf(layout.LayoutJson);
            _paperById[id.Value] = paper;

            // The await can finish after the user has picked another label, so PaperText is set
            // only if this id is still the selected one. The cache is filled either way.
            if (SelectedLabel?.Id == id.Value) PaperText = paper;
        }
        catch (Exception)
        {
            // Nothing to warn about, but don't leave a stale note.
            PaperText = string.Empty;
        }
    }

    /// <summary>
    /// Opens the Barcode Label designer.
    /// </summary>
    [RelayCommand]
    public void DesignLabel() => ShowDesigner?.Invoke();

    /// <summary>
    /// Re-reads the printers, keeping the choice.
    /// </summary>
    [RelayCommand]
    public void RefreshPrinters()
    {
        var kept = PrinterName;
        Printers.Clear();
        Printers.Add(DefaultPrinterChoice);
        foreach (var printer in InstalledPrinters.List()) Printers.Add(printer);
        if (kept != null && !Printers.Contains(kept)) Printers.Add(kept);
        PrinterName = kept ?? DefaultPrinterChoice;
    }

    /// <summary>
    /// Items in the list that still have no barcode - fill them in, saved on the item.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMissingBarcodes))]
    private int _missingBarcodeCount;

    public bool HasMissingBarcodes => MissingBarcodeCount > 0;

    private void Summarize()
    {
        // Counts distinct items, not rows, whose barcode is blank or whitespace.
        MissingBarcodeCount = PrintItems.Where(p => string.IsNullOrWhiteSpace(p.Barcode)).Select(p => p.StockItemId).Distinct().Count();

        // The total uses the same LabelLines as printing, so the summary matches what would print.
        // That total is without an MRP, which does not change the copy count.
        var labels = LabelLines().Sum(r => r.Copies);
        SummaryText = labels == 0 ? "Add items to print labels." : $"{labels} label(s) will print.";
    }

    /// <summary>
    /// Makes a barcode for every item in the list that has none and saves it on
    /// the item, so it is this same barcode everywhere else from now on.
    /// </summary>
    [RelayCommand]
    public async Task MakeBarcodesAsync()
    {
        var companyId = GetCompanyId();
        // Does nothing while a load or another run is in progress, so two runs cannot overlap.
        if (companyId == Guid.Empty || IsLoading) return;

        if (BranchMasters.FromHq) { StatusMessage = BranchMasters.Message; return; }

        var byId = StockItems.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
        // Only items still found in StockItems are considered. Items that already have a barcode
        // are skipped.
        var missing = PrintItems.Select(p => p.StockItemId).Distinct()
            .Select(id => byId.TryGetValue(id, out var item) ? item : null)
            .Where(s => s is not null && string.IsNullOrWhiteSpace(s!.Barcode))
            .Cast<StockItemDto>()
            .ToList();

        if (missing.Count == 0) { StatusMessage = "Every item in the list already has a barcode."; return; }

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            var result = await StockItemBarcodes.MakeMissingAsync(_client, companyId, missing);

            foreach (var item in result.Updated)
            {
                // The updated item replaces the old entry in place, and every row for that item
                // takes its new barcode. A null barcode becomes an empty string.
                var i = StockItems.IndexOf(byId[item.Id]);
                if (i >= 0) StockItems[i] = item;

                foreach (var line in PrintItems.Where(p => p.StockItemId == item.Id))
                    line.Barcode = item.Barcode ?? string.Empty;
            }

            Summarize();

            StatusMessage = result.Updated.Count > 0
                ? $"✓ {result.Updated.Count} item(s) now have a barcode, saved on the item."
                : null;

            if (result.Failed.Count > 0)
                ErrorMessage = $"No barcode for {result.Failed.Count} item(s): {string.Join("; ", result.Failed.Take(3).Select(f => $"{f.Item.Name} - {f.Reason}"))}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// When you pick an item, it joins the list with one label - add it again to
    /// give it more.
    ///
    /// `ItemToAdd` is the item being picked - the combo above writes it when you
    /// choose. Adding it to the list and then clearing it again is the whole of
    /// the picker's behaviour: pick an item, it goes in, pick the next.
    /// </summary>
    [ObservableProperty] private StockItemDto? _itemToAdd;

    partial void OnItemToAddChanged(StockItemDto? value)
    {
        if (value is null) return;

        AddItem(value);
        // Clearing is posted to the UI thread, not done inside this handler. Posting lets the
        // combo finish its own selection change before it is reset, and the null value then
        // returns early above.
        Dispatcher.UIThread.Post(() => ItemToAdd = null);
    }

    [RelayCommand]
    public void AddItem(StockItemDto item) => AddItem(item, 1);

    private void AddItem(StockItemDto item, int labels)
    {
        if (item is null) return;

        var existing = PrintItems.FirstOrDefault(p => p.StockItemId == item.Id);
        // Adding an item that is already listed adds to its count instead of making a second row.
        // A count below 1 is raised to 1, both when adding and when creating.
        if (existing is not null) { existing.LabelCount += Math.Max(1, labels); return; }

        PrintItems.Add(new BarcodePrintItemModel
        {
            StockItemId = item.Id,
            ItemName = item.Name,
            Barcode = item.Barcode?.Trim() ?? string.Empty,
            Rate = item.SalesRate,
            LabelCount = Math.Max(1, labels),
        });
    }

    [RelayCommand]
    public void RemoveItem(BarcodePrintItemModel line)
    {
        if (line is not null) PrintItems.Remove(line);
    }

    /// <summary>
    /// What gets printed - one request per item with its count, in list order.
    /// The dates and the MRP go on every label.
    /// </summary>
    public List<DesignerLabelRequest> LabelLines(decimal? mrp = null) => BarcodePrintRun.Lines(PrintItems.Select(l => (l.StockItemId, l.Barcode, l.LabelCount)))
        .Select(x => new DesignerLabelRequest(x.id, x.copies, null,
            MfgDate is { } mfg ? DateOnly.FromDateTime(mfg) : null,
            ExpDate is { } exp ? DateOnly.FromDateTime(exp) : null,
            null, mrp))
        .ToList();

    /// <summary>
    /// Optional MRP and dates printed on every label.
    /// </summary>
    [ObservableProperty] private string? _batchMrp;
    [ObservableProperty] private DateTime? _mfgDate;
    [ObservableProperty] private DateTime? _expDate;

    [RelayCommand]
    public async Task PrintLabels()
    {
        ErrorMessage = null;

        if (SelectedLabel?.Id is not { } layoutId) { ErrorMessage = "Choose a label to print with (design one in Barcode Label Designer)."; return; }

        var problem = BarcodePrintRun.Problem(BatchMrp, MfgDate, ExpDate);
        if (problem is not null) { ErrorMessage = problem; return; }

        // Problem has already checked BatchMrp, so only the parsed value is used here. A null MRP
        // leaves MRP off the labels.
        var (_, mrp) = BarcodePrintRun.ParseMrp(BatchMrp);
        var requests = LabelLines(mrp);
        var copies = requests.Sum(r => r.Copies);
        // A total of zero copies means nothing printable remains. Per the status text, rows
        // without a barcode or with a count below 1 give no copies.
        if (copies == 0) { StatusMessage = "Add items that have a barcode (with a count of 1 or more) to print labels."; return; }

        IsLoading = true;
        try
        {
            var render = await DesignerApis.RenderLayoutAsync(_client.HttpClient, GetCompanyId(),
                new DesignerApis.RenderBody(layoutId, null, null, null, requests, null));

            var file = VoucherPrinter.WriteHtml("Barcode labels", render.Html);

            // Converts millimetres to inches (25.4 mm per inch), so a 50 x 25 mm label is about
            // 1.97 x 0.98 in. A height of zero or less is passed as null.
            var paperMm = ((double)render.PaperWidthMm / 25.4, render.PaperHeightMm > 0 ? (double)render.PaperHeightMm / 25.4 : (double?)null, 0);
            var job = new Views.PrintJob(
                $"{copies} barcode label(s) - {render.LayoutName}", file,
                new Core.Printing.PrintProfile { Document = "Barcode labels", PrinterName = PrinterName == DefaultPrinterChoice ? null : PrinterName },
                Page: paperMm);

            var preview = PrintPreviewService.Current;
            if (preview is not null) preview.Show(job);
            else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });

            StatusMessage = $"{copies} label(s) opened in the print preview - press Print there.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "Could not prepare the labels: " + ErpApi.Friendly(ex);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Uniform padding for the label layout rectangle.</summary>
    public static readonly IValueConverter UniformThickness =
        new FuncValueConverter<double, Avalonia.Thickness>(v => new Avalonia.Thickness(v));

    /// <summary>Space between labels: bottom + right edges. Pairs with <see cref="NegativeGapMargin"/>.</summary>
    public static readonly IValueConverter GapMargin =
        new FuncValueConverter<double, Avalonia.Thickness>(v => new Avalonia.Thickness(0, 0, v, v));

    /// <summary>Negative margin that pulls the gap back over the layout edge.</summary>
    public static readonly IValueConverter NegativeGapMargin =
        new FuncValueConverter<double, Avalonia.Thickness>(v => new Avalonia.Thickness(0, 0, -v, -v));
}
