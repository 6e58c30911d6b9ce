/*
 * Lets the user choose which active barcode-label layout is the company's `BarcodeLabel` default
 * and which printer this PC uses for labels, and saves each part only when it differs from the
 * last loaded or saved value. LoadAsync builds the printer list from the installed printers plus
 * the stored one, then fetches the active layouts from the server and records the current label
 * and printer as saved. Recheck compares the current choices with those saved values to set
 * IsDirty, which drives SaveText and whether Save can run. The _loading flag mutes the change
 * handlers while lists and selections are rebuilt. SaveAsync writes the printer to the local print
 * profile, assigns the label default on the server, and reports both changes in one status line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.Client;
using ElraTro.Desktop.Client.Apis;
using ElraTro.Desktop.Core.Printing;
using ElraTro.Desktop.Core.Settings;
using BranoRel.Application.Features.Designer.Layouts;

namespace ElraTro.Desktop.App.ViewModels;

/// <summary>
/// The barcode label's whole assignment - which designed layout is the
/// company's default (the one Print Barcodes opens on), and which printer
/// this PC prints labels on.
/// </summary>
public partial class BarcodeLabelAssignViewModel : ViewModelBase
{
    /// <summary>
    /// Key of the print profile that holds this PC's label printer.
    /// </summary>
    public const string Document = "Barcode labels";
    /// <summary>
    /// Display entry for "no specific printer"; the profile stores it as null, and Recheck and
    /// SaveAsync treat null and this text as equal.
    /// </summary>
    public const string WindowsDefault = "(Windows default printer)";

    private readonly IElraTroClient _client;
    private readonly ISettingsStore _settings;
    /// <summary>
    /// True while LoadAsync or RefreshPrinters rebuild the lists, so the change handlers skip
    /// in-between values; those methods call Recheck themselves afterwards.
    /// </summary>
    private bool _loading;

    public ObservableCollection<DesignedLayoutChoice> Labels { get; } = new();
    public ObservableCollection<string> Printers { get; } = new();

    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private DesignedLayoutChoice? _defaultLabel;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SaveText)),
     NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isDirty;
    [ObservableProperty] private string _paperText = string.Empty;
    [ObservableProperty] private bool _hasLabels;
    [ObservableProperty] private string? _printerName;

    /// <summary>
    /// Label id and printer as last loaded or saved; a null label id means no default.
    /// </summary>
    private Guid? _savedLabelId;
    private string? _savedPrinter;

    public BarcodeLabelAssignViewModel(IElraTroClient client, ISettingsStore settings)
    {
        _client = client;
        _settings = settings;
    }

    public Action? ShowDesign { get; set; }

    public string SaveText => IsDirty ? "Save" : "Saved";

    private void Recheck()
    {
        // Null equals null here, so the "No default" entry matches a saved state with no default.
        var labelSame = DefaultLabel?.Id == _savedLabelId;
        // A null PrinterName and WindowsDefault count as the same choice on either side.
        var printerSame = (PrinterName ?? WindowsDefault) == (_savedPrinter ?? WindowsDefault);
        IsDirty = !labelSame || !printerSame;
    }

    /// <summary>
    /// Guid.Empty means no company is open, and LoadAsync stops there.
    /// </summary>
    private Guid CompanyId => _settings.Get<Guid?>("ActiveCompanyId") ?? Guid.Empty;

    /// <summary>The PC's chosen label printer, or null to use Windows' default.</summary>
    public static string? PcLabelPrinter(ISettingsStore settings) =>
        PrintProfiles.Load(settings, Document).PrinterName;

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (CompanyId == Guid.Empty) { ErrorMessage = "Open a company first."; return; }
        // Unsaved choices are captured before the lists are cleared, so they can be reapplied
        // after the reload; this is null when nothing is dirty.
        var pending = IsDirty ? (DefaultLabel?.Id, PrinterName) : ((Guid?, string?)?)null;
        _loading = true;
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            Printers.Clear();
            Printers.Add(WindowsDefault);
            foreach (var printer in InstalledPrinters.List()) Printers.Add(printer);
            var pcPrinter = PcLabelPrinter(_settings);
            // A printer that is asleep or off still has to read as the choice it is.
            if (!string.IsNullOrWhiteSpace(pcPrinter) && !Printers.Contains(pcPrinter))
                Printers.Add(pcPrinter);
            // An empty or whitespace profile value is shown as WindowsDefault.
            PrinterName = string.IsNullOrWhiteSpace(pcPrinter) ? WindowsDefault : pcPrinter;
            _savedPrinter = PrinterName;

            var labels = (await DesignerApis.ListLayoutsAsync(_client.HttpClient, CompanyId, "BarcodeLabel"))
                .Where(l => l.IsActive)
                .OrderBy(l => l.Name)
                .ToList();

            Labels.Clear();
            // The null-id entry is always first, so Labels[0] is the fallback when no active
            // layout carries the designation.
            Labels.Add(new DesignedLayoutChoice(null,
                "No default - Print Barcodes starts with the first label"));
            foreach (var l in labels) Labels.Add(new DesignedLayoutChoice(l.Id, l.Name));
            HasLabels = labels.Count > 0;

            // The match ignores case; if several layouts carry the designation, the first in name
            // order wins.
            var current = labels.FirstOrDefault(l =>
                l.DefaultFor.Contains("BarcodeLabel", StringComparer.OrdinalIgnoreCase));
            DefaultLabel = Labels.FirstOrDefault(c => c.Id == current?.Id) ?? Labels[0];
            _savedLabelId = DefaultLabel.Id;
            // Keep what the user is already changing - a reload is not an undo.
            if (pending is { } keep)
            {
                // A pending label that is no longer listed leaves the loaded default. A pending
                // printer is dropped if it is neither installed nor the stored one.
                DefaultLabel = Labels.FirstOrDefault(c => c.Id == keep.Item1) ?? DefaultLabel;
                if (keep.Item2 is not null && Printers.Contains(keep.Item2)) PrinterName = keep.Item2;
            }
            // The handlers were muted by _loading, so dirtiness has to be recomputed here.
            Recheck();
        }
        catch (Exception ex)
        {
            ErrorMessage = ErpApi.Friendly(ex);
        }
        finally
        {
            _loading = false;
            IsLoading = false;
        }

        // This runs even after a failed load, because DescribePaperAsync handles its own errors.
        // It does not run after the no-company return.
        await DescribePaperAsync();
    }

    private async Task DescribePaperAsync()
    {
        // The "No default" choice has no layout to read, so the paper text is cleared.
        if (DefaultLabel?.Id is not { } id) { PaperText = string.Empty; return; }
        try
        {
            var layout = await DesignerApis.GetLayoutAsync(_client.HttpClient, CompanyId, id);
            PaperText = PaperOf(layout.LayoutJson);
        }
        catch (Exception)
        {
            // Any failure only blanks the description and leaves ErrorMessage untouched.
            PaperText = string.Empty;
        }
    }

    /// <summary>The label's size, how many fit across, and the sheet or roll
    /// it is printed on.</summary>
    public static string PaperOf(string layoutJson)
    {
        var page = PrintLayoutDefinition.Parse(layoutJson).Page;
        // A positive page height means a sheet, otherwise a roll. Example: labels 63.5 x 38.1 on a
        // 210 x 297 page, 3 across and 8 down, give "63.5 x 38.1 mm, 3 across · 210 x 297 mm
        // sheet, 24 per page".
        var roll = page.HeightMm > 0
            ? $"{Gpc(page.WidthMm)} x {Gpc(page.HeightMm)} mm sheet, {page.Across * page.Down} per page"
            : "roll " + Gpc(page.WidthMm) + " mm wide";
        return $"{Gpc(page.LabelWidthMm)} x {Gpc(page.LabelHeightMm)} mm, {page.Across} across · {roll}";
    }

    [RelayCommand(CanExecute = nameof(IsDirty))]
    public async Task SaveAsync()
    {
        ErrorMessage = null;
        var saved = new List<string>();

        // The printer is saved locally whether or not the label assignment below succeeds.
        if ((PrinterName ?? WindowsDefault) != (_savedPrinter ?? WindowsDefault))
        {
            var profile = PrintProfiles.Load(_settings, Document);
            // `with` keeps the profile's other settings and replaces only PrinterName;
            // WindowsDefault is stored as null.
            PrintProfiles.Save(_settings, profile with
            {
                PrinterName = PrinterName == WindowsDefault ? null : PrinterName
            });
            _savedPrinter = PrinterName;
            saved.Add(PrinterName == WindowsDefault
                ? "labels print on the Windows default printer of this PC"
                : $"labels print on \"{PrinterName}\" on this PC");
        }

        // _savedLabelId moves only when AssignAsync succeeds, so after a failure IsDirty stays
        // true and Save stays enabled.
        if (DefaultLabel is { } choice && choice.Id != _savedLabelId)
        {
            IsLoading = true;
            try
            {
                if (await AssignAsync(choice))
                {
                    _savedLabelId = choice.Id;
                    // Insert at 0 puts the label message before the printer message.
                    saved.Insert(0, choice.Id is null
                        ? "no label is the default now"
                        : $"\"{choice.Name}\" is the default label in Print Barcodes (web and every PC)");
                }
            }
            finally { IsLoading = false; }
        }

        Recheck();
        // The status line appears only if something was saved; a label failure is reported through
        // ErrorMessage instead.
        if (saved.Count > 0) StatusMessage = "✓ Saved - " + string.Join("; ", saved) + ".";
    }

    /// <summary>Makes the chosen label the `BarcodeLabel` default. Choosing
    /// none clears the designation from every label that has it.</summary>
    private async Task<bool> AssignAsync(DesignedLayoutChoice choice)
    {
        try
        {
            if (choice.Id is { } id)
            {
                // The chosen layout is sent a defaults list holding only `BarcodeLabel`.
                await DesignerApis.SetLayoutDefaultsAsync(_client.HttpClient, CompanyId, id,
                    ["BarcodeLabel"]);
            }
            else
            {
                // This lists every layout, not just active ones, and resends each holder's list
                // without `BarcodeLabel`, keeping its other designations.
                var labels = await DesignerApis.ListLayoutsAsync(_client.HttpClient, CompanyId, "BarcodeLabel");
                foreach (var l in labels.Where(l => l.DefaultFor.Contains(
                    "BarcodeLabel",
                    StringComparer.OrdinalIgnoreCase)))
                {
                    await DesignerApis.SetLayoutDefaultsAsync(_client.HttpClient, CompanyId, l.Id,
                        l.DefaultFor.Where(c => !c.Equals(
                            "BarcodeLabel",
                            StringComparison.OrdinalIgnoreCase)).ToList());
                }
            }
            // This is reached only after every server call has succeeded.
            VoucherPrinter.ForgetDesignedDefaults();
            return true;
        }
        catch (Exception ex)
        {
            // Returning false tells SaveAsync to keep the old saved label id.
            ErrorMessage = "The default label could not be saved: " + ErpApi.Friendly(ex);
            return false;
        }
    }

    [RelayCommand]
    public void Design() => ShowDesign?.Invoke();

    [RelayCommand]
    public void RefreshPrinters()
    {
        // The current choice is re-added if its printer has disappeared, so a refresh never
        // changes the selection.
        var chosen = PrinterName;
        _loading = true;
        Printers.Clear();
        Printers.Add(WindowsDefault);
        foreach (var printer in InstalledPrinters.List()) Printers.Add(printer);
        if (chosen is not null && !Printers.Contains(chosen)) Printers.Add(chosen);
        PrinterName = chosen ?? WindowsDefault;
        _loading = false;
        Recheck();
    }

    partial void OnDefaultLabelChanged(DesignedLayoutChoice? value)
    {
        // Null values are ignored, as are changes made during a rebuild.
        if (_loading || value is null) return;
        StatusMessage = null;
        Recheck();
        // The paper fetch is not awaited; its errors are caught inside DescribePaperAsync.
        _ = DescribePaperAsync();
    }

    partial void OnPrinterNameChanged(string? value)
    {
        if (_loading || value is null) return;
        StatusMessage = null;
        Recheck();
    }

    /// <summary>
    /// Prints up to two decimals with a dot in every culture, so 63.50 gives "63.5" and 50 gives
    /// "50".
    /// </summary>
    internal static string Gpc(decimal v) => v.ToString("0.##",
        System.Globalization.CultureInfo.InvariantCulture);
}
