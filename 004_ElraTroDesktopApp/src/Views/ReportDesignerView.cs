/*
 * Builds the whole report designer screen in code and keeps it in step, by hand, with a
 * ReportDesignerViewModel that arrives as the DataContext. Attach subscribes to the view model's
 * DefinitionChanged, ResultChanged and PropertyChanged events, which redraw the design tabs, the
 * result grid and the top bar. User edits go back through lambdas passed to the view model's Edit
 * method, or through direct property sets. The _filling flag is raised while the view copies
 * view-model values into its own controls, so those assignments are not written back. The New,
 * Open, Save and Close commands first call Commit to push the typed name and description, then ask
 * before discarding unsaved changes.
 */
using System.ComponentModel;
using AvaloniaControls = Avalonia.Controls;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.Infrastructure;
using ElraTro.Desktop.App.ViewModels;
using BranoRel.Application.Features.Designer.Reports;
using Brush = Avalonia.Media.IBrush;
using IStorageProvider = Avalonia.Platform.Storage.IStorageProvider;
using Binding = Avalonia.Data.Binding;
using FilePickerFileType = Avalonia.Platform.Storage.FilePickerFileType;
using FilePickerSaveOptions = Avalonia.Platform.Storage.FilePickerSaveOptions;
using FontFamily = Avalonia.Media.FontFamily;
using FontWeight = Avalonia.Media.FontWeight;
using FuncDataTemplate = Avalonia.Controls.Templates.FuncDataTemplate<object?>;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using KeyEventArgs = Avalonia.Input.KeyEventArgs;
using Orientation = Avalonia.Layout.Orientation;
using RoutedEventArgs = Avalonia.Interactivity.RoutedEventArgs;
using SearchMemberFilter = ElraTro.Desktop.App.Controls.SearchComboBox;
using SelectionChangedEventArgs = Avalonia.Controls.SelectionChangedEventArgs;
using SolidColorBrush = Avalonia.Media.SolidColorBrush;
using TextAlignment = Avalonia.Media.TextAlignment;
using TextTrimming = Avalonia.Media.TextTrimming;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
using TabControl = Avalonia.Controls.TabControl;
using TabItem = Avalonia.Controls.TabItem;
using TextWrapping = Avalonia.Media.TextWrapping;
using Thickness = Avalonia.Thickness;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// The custom report designer: reports built from the company's data with chosen columns,
/// calculated columns, filters, grouping and subtotals.
/// </summary>
public sealed class ReportDesignerView : AvaloniaControls.UserControl
{
    /// <summary>
    /// The view model currently driving the screen. It is null until a ReportDesignerViewModel is
    /// set as the DataContext, which is why nearly every handler checks it first.
    /// </summary>
    private ReportDesignerViewModel? _vm;
    /// <summary>
    /// Lists the saved reports. Attach sets its ItemsSource to the view model's Reports, and
    /// choosing an entry opens that report.
    /// </summary>
    private readonly AvaloniaControls.ListBox _reports = new();
    /// <summary>
    /// The ready-made reports. Its selection works as a one-shot click: the handler clears it
    /// straight away.
    /// </summary>
    private readonly AvaloniaControls.ListBox _samples = new() { MaxHeight = 220 };
    /// <summary>
    /// The report name is written to the view model only when the box loses focus or Commit runs,
    /// not on every keystroke.
    /// </summary>
    private readonly AvaloniaControls.TextBox _name = new() { Width = 200, Watermark = "Report name", MaxLength = 120 };
    private readonly AvaloniaControls.TextBox _description = new() { Width = 200, Watermark = "Description", MaxLength = 400 };
    /// <summary>
    /// Holds ReportSourceDto items. Changing it may drop columns, filters and groups, so the
    /// handler asks first.
    /// </summary>
    private readonly AvaloniaControls.ComboBox _source = new() { Width = 170, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The From and To pickers feed the view model's FromDate and ToDate. RefreshBar sets them back
    /// from the view model.
    /// </summary>
    private readonly AvaloniaControls.CalendarDatePicker _from = new() { Width = 140 };
    private readonly AvaloniaControls.CalendarDatePicker _to = new() { Width = 140 };
    /// <summary>
    /// RefreshBar sets the caption and enabled state of Run and Save from the view model's busy,
    /// problem and saved flags.
    /// </summary>
    private readonly AvaloniaControls.Button _run = Btn("▶ Run", primary: true);
    private readonly AvaloniaControls.Button _save = Btn("💾 Save");
    /// <summary>
    /// RenderDesign clears and refills these three tab panels every time it runs.
    /// </summary>
    private readonly AvaloniaControls.StackPanel _columns = new() { Spacing = 4 };
    private readonly AvaloniaControls.StackPanel _filters = new() { Spacing = 6 };
    private readonly AvaloniaControls.StackPanel _groups = new() { Spacing = 8 };
    /// <summary>
    /// RenderResult builds the columns. With user sorting off, rows stay in the order the result
    /// gives, so group and total lines stay next to the rows they cover.
    /// </summary>
    private readonly AvaloniaControls.DataGrid _grid = new()
    {
        IsReadOnly = true, AutoGenerateColumns = false, CanUserSortColumns = false,
        GridLinesVisibility = AvaloniaControls.DataGridGridLinesVisibility.Horizontal,
    };
    /// <summary>
    /// Shows the error message, the definition problems or the status message, chosen in that order
    /// by RefreshBar.
    /// </summary>
    private readonly AvaloniaControls.TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
    /// <summary>
    /// The line above the grid with matched counts, cut-off notices and warnings from the last run.
    /// </summary>
    private readonly AvaloniaControls.TextBlock _resultNote = new() { FontSize = 11 };
    /// <summary>
    /// Side bar in column 0 and the editing area in column 1. RefreshBar hides column 1 while no
    /// report is open.
    /// </summary>
    private readonly AvaloniaControls.Grid _editor = new();
    /// <summary>
    /// The start screen. It shares one grid cell with _editor and is visible only while no report
    /// is open.
    /// </summary>
    private readonly AvaloniaControls.StackPanel _welcome = new()
    { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 560 };
    /// <summary>
    /// True while RefreshBar assigns control values. Those assignments raise the same change events
    /// as user input, and the handlers return early instead of writing back, opening reports or
    /// asking again.
    /// </summary>
    private bool _filling;

    /// <summary>
    /// Creates a new brush on each access.
    /// </summary>
    private static Brush Muted => new SolidColorBrush(Avalonia.Media.Color.Parse("#6B7A90"));

    /// <summary>
    /// Ops and OpNames are parallel arrays: the stored operator at each index is shown with the
    /// name at the same index. Choice relies on that pairing, so both arrays must be changed
    /// together.
    /// </summary>
    private static readonly string[] Ops =
        ["eq", "ne", "gt", "ge", "lt", "le", "between", "contains", "notContains", "startsWith", "endsWith", "in", "blank", "notBlank"];
    private static readonly string[] OpNames =
        ["is", "is not", ">", ">=", "<", "<=", "between", "contains", "does not contain", "starts with", "ends with",
         "is one of (comma separated)", "is blank", "is not blank"];
    /// <summary>
    /// Parallel to TotalNames. The first six entries are offered for field columns; "formula" is
    /// offered only for calculated columns.
    /// </summary>
    private static readonly string[] Totals = ["none", "sum", "avg", "count", "min", "max", "formula"];
    private static readonly string[] TotalNames = ["No total", "Sum", "Average", "Count", "Minimum", "Maximum", "Formula on totals"];
    /// <summary>
    /// Parallel to FormatNames. The empty entry means "Default", and the column format handler
    /// stores it as null.
    /// </summary>
    private static readonly string[] Formats = ["", "IN", "IN0", "0.00", "0", "0.000", "0.00'%'", "dd-MM-yyyy", "dd/MM/yyyy", "MMM-yyyy"];
    private static readonly string[] FormatNames =
        ["Default", "1,23,456.00 (Indian)", "1,23,456 (Indian, no decimals)", "123456.00", "123456", "123456.000",
         "12.50% (value already in %)", "dd-MM-yyyy", "dd/MM/yyyy", "MMM-yyyy"];
    /// <summary>
    /// Result types a calculated column can give, used only in the calculated column dialog.
    /// </summary>
    private static readonly string[] Types = ["text", "number", "money", "qty", "percent", "date"];
    private static readonly string[] TypeNames = ["Text", "Number", "Amount", "Quantity", "Percent", "Date"];

    public ReportDesignerView()
    {
        // Runs on every DataContext change. A context that is not a ReportDesignerViewModel
        // attaches null, which only detaches the previous one.
        DataContextChanged += (_, _) => Attach(DataContext as ReportDesignerViewModel);
        // Keyboard shortcuts for the whole view: Escape closes, F5 or Ctrl+Enter runs, Ctrl+S
        // saves. Each task is started without awaiting, and the key is marked handled.
        KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape) { _ = CloseAsync(); e.Handled = true; }
            else if (e.Key == Avalonia.Input.Key.F5 || (e.Key == Avalonia.Input.Key.Enter
                     && e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control))) { _ = _vm?.RunAsync(); e.Handled = true; }
            else if (e.Key == Avalonia.Input.Key.S && e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control)) { _ = SaveAsync(); e.Handled = true; }
        };
        // The control tree is built once here. Later redraws only refill the tab panels, the grid
        // and the values of these fixed controls.
        Build();
    }

    // -- Building the screen --------------------------------------------------------

    /// <summary>Sets up the top bar, the left bar (my reports, ready-made reports), the
    /// editing surface and the start screen once.</summary>
    private void Build()
    {
        // Top-row commands. Back, New and Open go through the same confirm-unsaved-changes path as
        // the keyboard shortcuts.
        var back = Btn("← Back (Esc)");
        back.Click += async (_, _) => await CloseAsync();
        var @new = Btn("＋ New report", primary: true);
        @new.Click += async (_, _) => await NewAsync();
        var open = Btn("📂 Open", tip: "Open a saved report - search by name; reports copied into the profiles folder from another PC are listed too");
        open.Click += async (_, _) => await OpenPickerAsync();
        // The Profiles folder button opens this menu. Each entry does nothing while no view model
        // is attached.
        var openFolder = new AvaloniaControls.MenuItem { Header = "Open the folder" };
        openFolder.Click += async (_, _) => { if (_vm != null) await _vm.OpenProfilesFolderAsync(); };
        var folders = new AvaloniaControls.MenuItem { Header = "Save all reports to the folder" };
        folders.Click += async (_, _) => { if (_vm != null) await _vm.SaveAllToFolderAsync(); };
        var importFile = new AvaloniaControls.MenuItem { Header = "Import a report file (.erpprint)..." };
        importFile.Click += async (_, _) =>
        {
            if (_vm == null) return;
            // Only .erpprint files are offered; a cancelled dialog returns null and nothing is
            // imported.
            var path = await FileDialogs.OpenAsync("Import a report file", "ElraTro print profiles", "erpprint");
            if (path != null) await _vm.ImportFileAsync(path);
        };
        var files = new AvaloniaControls.MenuFlyout();
        files.Items.Add(openFolder);
        files.Items.Add(folders);
        files.Items.Add(importFile);
        // The tooltip is set each time the menu opens, so it shows the view model's current folder
        // path rather than the one at build time.
        files.Opening += (_, _) => AvaloniaControls.ToolTip.SetTip(openFolder, _vm?.ProfilesFolder);
        var fileFolders = Btn("📁 Profiles folder", tip:
            "Open the folder your reports are saved in as files, save every report there, or import a report file from another installation");
        fileFolders.Flyout = files;
        // Back button, title and the three commands, each with the same right and bottom margin so
        // they wrap neatly.
        var top = new AvaloniaControls.WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var c in new AvaloniaControls.Control[] { back, new AvaloniaControls.TextBlock
                 { Text = "Report Designer", FontSize = 18, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center }, @new, open, fileFolders })
        {
            c.Margin = new Thickness(0, 0, 8, 4);
            top.Children.Add(c);
        }

        var bar = new AvaloniaControls.WrapPanel();
        // These handlers skip while _filling, so RefreshBar putting the view model's own values
        // into the boxes does not count as an edit.
        _name.LostFocus += (_, _) => { if (_vm != null && !_filling) _vm.ReportName = _name.Text ?? string.Empty; };
        _description.LostFocus += (_, _) => { if (_vm != null && !_filling) _vm.Description = _description.Text ?? string.Empty; };
        // The new data source applies only when it differs from the current one.
        _source.SelectionChanged += async (_, _) =>
        {
            // The handler returns early while filling, for a non-source item, or when the same
            // source is chosen again.
            if (_vm == null || _filling || _source.SelectedItem is not ReportSourceDto source || source.Key == _vm.Definition.Source) return;
            // A confirmation is asked only when columns exist. If the user declines, the old
            // source is put back with _filling raised, so this handler returns at once instead of
            // asking again.
            if (_vm.Definition.Columns.Count > 0
                && !await ConfirmAsync("Change the data", "Columns, filters and groups that the new data does not have will be removed. Continue?"))
            { _filling = true; _source.SelectedItem = _vm.Source; _filling = false; return; }
            _vm.ChangeSource(source);
        };
        // The dropdown shows each source by its Name.
        _source.ItemTemplate = new FuncDataTemplate((d, _) => new AvaloniaControls.TextBlock { Text = (d as ReportSourceDto)?.Name ?? string.Empty });
        // A cleared picker gives no date, so the view model keeps its previous one.
        // DateOnly.FromDateTime drops the time part.
        _from.SelectedDateChanged += (_, _) => { if (_vm != null && !_filling && _from.SelectedDate is { } d) _vm.FromDate = DateOnly.FromDateTime(d); };
        _to.SelectedDateChanged += (_, _) => { if (_vm != null && !_filling && _to.SelectedDate is { } d) _vm.ToDate = DateOnly.FromDateTime(d); };
        // Commit comes before the run so a name typed but not yet focused away from is stored
        // first.
        _run.Click += async (_, _) => { Commit(); if (_vm != null) await _vm.RunAsync(); };
        _save.Click += async (_, _) => await SaveAsync();
        var exportBtn = Btn("⇩ CSV", tip: "Export to CSV (opens in Excel)");
        exportBtn.Click += async (_, _) => await ExportAsync();
        var print = Btn("🖨 Print");
        print.Click += (_, _) => Print();
        var del = Btn("🗑 Delete");
        // Delete works only for a report that has an id, that is, one already saved, and asks
        // before deleting.
        del.Click += async (_, _) =>
        {
            if (_vm?.ReportId == null) return;
            if (!await ConfirmAsync("Delete report", $"Delete the report \"{_vm.ReportName}\"? This cannot be undone.")) return;
            await _vm.DeleteAsync();
        };
        // Labeled boxes and buttons are bottom-aligned so the buttons line up with the inputs
        // rather than with the captions above them.
        foreach (var c in new AvaloniaControls.Control[]
                 {
                     Labeled("Name", _name), Labeled("Description", _description), Labeled("Data", _source),
                     Labeled("From", _from), Labeled("To", _to), _run, _save, exportBtn, print, del,
                 })
        {
            c.Margin = new Thickness(0, 0, 8, 4);
            c.VerticalAlignment = VerticalAlignment.Bottom;
            bar.Children.Add(c);
        }

        // Each saved report shows its name, plus a smaller description line that is hidden when
        // the description is empty.
        _reports.ItemTemplate = new FuncDataTemplate((d, _) => new AvaloniaControls.StackPanel
        {
            Children =
            {
                new AvaloniaControls.TextBlock { Text = (d as CustomReportSummaryDto)?.Name ?? string.Empty, TextTrimming = TextTrimming.CharacterEllipsis },
                new AvaloniaControls.TextBlock
                {
                    Text = (d as CustomReportSummaryDto)?.Description ?? string.Empty, FontSize = 11,
                    Foreground = Muted, TextTrimming = TextTrimming.CharacterEllipsis,
                    IsVisible = !string.IsNullOrEmpty((d as CustomReportSummaryDto)?.Description),
                },
            },
        });
        // Opens the chosen saved report. It returns early while filling, or when the chosen report
        // is already open.
        _reports.SelectionChanged += async (_, _) =>
        {
            if (_vm == null || _filling || _reports.SelectedItem is not CustomReportSummaryDto r || r.Id == _vm.ReportId) return;
            // Declining the discard question leaves the open report untouched.
            if (_vm.IsDirty && !await ConfirmAsync("Unsaved changes", "You have unsaved changes to this report. Discard them?")) return;
            await _vm.OpenAsync(r);
        };
        // Each ready-made report shows its group in capitals ("OTHER" when it has none), its name
        // and its description.
        _samples.ItemTemplate = new FuncDataTemplate((d, _) => new AvaloniaControls.StackPanel
        {
            Children =
            {
                new AvaloniaControls.TextBlock { Text = ((d as ReportTemplateDto)?.Group ?? "Other").ToUpperInvariant(), FontSize = 9.5, FontWeight = FontWeight.SemiBold, Foreground = Muted },
                new AvaloniaControls.TextBlock { Text = (d as ReportTemplateDto)?.Name ?? string.Empty, TextTrimming = TextTrimming.CharacterEllipsis },
                new AvaloniaControls.TextBlock { Text = (d as ReportTemplateDto)?.Description ?? string.Empty, FontSize = 11, Foreground = Muted, TextTrimming = TextTrimming.CharacterEllipsis },
            },
        });
        AvaloniaControls.ToolTip.SetTip(_samples, "Ready-made reports: open one to get a copy you can change and save under your own name. Samples never change.");
        // A null selection returns at the type check. That matters because the handler clears the
        // selection itself, which raises this event again with nothing selected.
        _samples.SelectionChanged += async (_, _) =>
        {
            if (_vm == null || _samples.SelectedItem is not ReportTemplateDto t) return;
            // Cleared at once so the same sample can be picked again later.
            _samples.SelectedItem = null;
            // Commit runs before the dirty check, so a name only typed into the box still counts
            // as an unsaved change.
            Commit();
            if (_vm.IsDirty && !await ConfirmAsync("Unsaved changes", "You have unsaved changes to this report. Discard them?")) return;
            // Opening a sample is followed straight away by a run, so its result shows without
            // pressing Run.
            _vm.OpenSample(t);
            await _vm.RunAsync();
        };

        // In this DockPanel the title docks on top and the samples at the bottom; _reports is
        // added last and fills the height between them.
        var side = new AvaloniaControls.DockPanel { Width = 230, Margin = new Thickness(0, 0, 8, 0) };
        var mine = new AvaloniaControls.TextBlock { Text = "MY REPORTS", FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Muted, Margin = new Thickness(0, 0, 0, 4) };
        AvaloniaControls.DockPanel.SetDock(mine, AvaloniaControls.Dock.Top);
        side.Children.Add(mine);
        var samples = new AvaloniaControls.StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        samples.Children.Add(new AvaloniaControls.TextBlock
        { Text = "READY-MADE REPORTS (open a copy to edit)", FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Muted, Margin = new Thickness(0, 0, 0, 4) });
        samples.Children.Add(_samples);
        AvaloniaControls.DockPanel.SetDock(samples, AvaloniaControls.Dock.Bottom);
        side.Children.Add(samples);
        side.Children.Add(_reports);

        // The tabs are capped in height so the result grid in the star row keeps room.
        var tabs = new TabControl { MaxHeight = 330 };
        tabs.Items.Add(new TabItem { Header = "Columns", Content = new AvaloniaControls.ScrollViewer { Content = _columns } });
        tabs.Items.Add(new TabItem { Header = "Filters", Content = new AvaloniaControls.ScrollViewer { Content = _filters } });
        tabs.Items.Add(new TabItem { Header = "Group, sort and totals", Content = new AvaloniaControls.ScrollViewer { Content = _groups } });

        // The result note docks on top and the grid fills the rest of the bordered area.
        var results = new AvaloniaControls.DockPanel();
        AvaloniaControls.DockPanel.SetDock(_resultNote, AvaloniaControls.Dock.Top);
        results.Children.Add(_resultNote);
        results.Children.Add(_grid);
        // Rows: the bar and the tabs take their own height, and the results take what is left. The
        // bordered results panel is put into row 2 through the indexer in its initializer.
        var main = new AvaloniaControls.Grid { RowDefinitions = new AvaloniaControls.RowDefinitions("Auto,Auto,*") };
        AvaloniaControls.Grid.SetRow(bar, 0);
        AvaloniaControls.Grid.SetRow(tabs, 1);
        AvaloniaControls.Grid.SetRow(results, 2);
        main.Children.Add(bar);
        main.Children.Add(tabs);
        main.Children.Add(new AvaloniaControls.Border
        {
            [AvaloniaControls.Grid.RowProperty] = 2, Margin = new Thickness(0, 8, 0, 0),
            BorderBrush = new SolidColorBrush(Avalonia.Media.Color.Parse("#D0D5DD")), BorderThickness = new Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(6), Padding = new Thickness(6), Child = results,
        });

        // The side bar sizes to its fixed width, and the editing area takes the rest.
        _editor.ColumnDefinitions = new AvaloniaControls.ColumnDefinitions("Auto,*");
        AvaloniaControls.Grid.SetColumn(side, 0);
        AvaloniaControls.Grid.SetColumn(main, 1);
        _editor.Children.Add(side);
        _editor.Children.Add(main);

        // Start-screen content: a title, a description, and the same New and Open commands as the
        // top row.
        var newReport = Btn("＋ New report", primary: true);
        newReport.HorizontalAlignment = HorizontalAlignment.Center;
        newReport.Click += async (_, _) => await NewAsync();
        _welcome.Children.Add(new AvaloniaControls.TextBlock
        { Text = "Report designer", FontSize = 18, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center });
        _welcome.Children.Add(new AvaloniaControls.TextBlock
        {
            Text = "Build your own reports: pick the data (vouchers, item lines, ledgers or stock), choose the columns, add calculated columns with Excel-style formulas, filter, group with subtotals, sort, and export or print. Saved reports are shared by the desktop and the web app.",
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = Muted,
        });
        _welcome.Children.Add(newReport);
        var openButton = Btn("📂 Open a saved report");
        openButton.HorizontalAlignment = HorizontalAlignment.Center;
        openButton.Click += async (_, _) => await OpenPickerAsync();
        _welcome.Children.Add(openButton);
        // The status box is docked under everything, so messages show on both the editor and the
        // start screen.
        var statusBox = new AvaloniaControls.Border
        {
            Padding = new Thickness(10, 6), Margin = new Thickness(0, 8, 0, 0), CornerRadius = new Avalonia.CornerRadius(6),
            Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#F3F4F6")), Child = _status,
        };
        // Top row first, status box at the bottom, then a single-cell grid that overlays _editor
        // and _welcome. RefreshBar decides which of them shows.
        var root = new AvaloniaControls.DockPanel { Margin = new Thickness(16) };
        AvaloniaControls.DockPanel.SetDock(top, AvaloniaControls.Dock.Top);
        AvaloniaControls.DockPanel.SetDock(statusBox, AvaloniaControls.Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(statusBox);
        root.Children.Add(new AvaloniaControls.Grid
        {
            ColumnDefinitions = new AvaloniaControls.ColumnDefinitions("*"),
            Children = { _editor, _welcome },
        });
        Content = root;
    }

    /// <summary>
    /// Swaps the view model. The old one's handlers are removed first so it no longer redraws this
    /// view.
    /// </summary>
    private void Attach(ReportDesignerViewModel? vm)
    {
        if (_vm is not null)
        {
            _vm.DefinitionChanged -= RenderDesign;
            _vm.ResultChanged -= RenderResult;
            _vm.PropertyChanged -= OnVmProperty;
        }
        _vm = vm;
        if (vm is null) return;
        vm.DefinitionChanged += RenderDesign;
        vm.ResultChanged += RenderResult;
        vm.PropertyChanged += OnVmProperty;
        _reports.ItemsSource = vm.Reports;
        // A full redraw; RenderDesign also calls RefreshBar.
        RenderDesign();
    }

    /// <summary>
    /// Any view-model property change refreshes the whole top bar, status and visibility, whichever
    /// property it was.
    /// </summary>
    private void OnVmProperty(object? sender, PropertyChangedEventArgs e) => RefreshBar();

    // -- The left bar and the overall layout -----------------------------------------

    private void Commit()
    {
        if (_vm == null) return;
        _vm.ReportName = _name.Text ?? string.Empty;
        _vm.Description = _description.Text ?? string.Empty;
    }

    /// <summary>
    /// Copies view-model state into the bar controls and sets visibility, button states and the
    /// status text.
    /// </summary>
    private void RefreshBar()
    {
        if (_vm == null) return;
        // Raised so the change handlers fired by these assignments return without acting.
        _filling = true;
        if (_name.Text != _vm.ReportName) _name.Text = _vm.ReportName;
        if (_description.Text != _vm.Description) _description.Text = _vm.Description;
        // Reassigning the same collection would clear the dropdown's text.
        if (!ReferenceEquals(_source.ItemsSource, _vm.Sources)) _source.ItemsSource = _vm.Sources;
        // Set unconditionally. The source handler ignores it while filling, and also when the item
        // equals the current source.
        _source.SelectedItem = _vm.Source;
        _from.SelectedDate = _vm.FromDate.ToDateTime(TimeOnly.MinValue);
        _to.SelectedDate = _vm.ToDate.ToDateTime(TimeOnly.MinValue);
        // The list selection changes only when it does not already show the open report. When no
        // listed report has the open report's id, the selection clears.
        if (_reports.SelectedItem is not CustomReportSummaryDto selected || selected.Id != _vm.ReportId)
            _reports.SelectedItem = _vm.Reports.FirstOrDefault(r => r.Id == _vm.ReportId);
        _filling = false;

        // The editing surface shows while a report is open; the start screen otherwise.
        _editor.IsVisible = true;
        _welcome.IsVisible = !_vm.IsOpen;
        foreach (var column in _editor.Children)
        {
            if (AvaloniaControls.Grid.GetColumn(column) == 1)
                column.IsVisible = _vm.IsOpen;
        }

        // Run is disabled while busy or while the definition has problems.
        _run.IsEnabled = !_vm.IsBusy && _vm.Problems.Count == 0;
        _run.Content = _vm.IsBusy ? "Running…" : "▶ Run";
        // Four captions. Saved and unchanged gives "✔ Saved" (with Save disabled by the next
        // rule). Saved and changed gives "Save as new…". Unsaved gives "Save *" when changed and
        // "Save" otherwise.
        _save.Content = _vm.IsSaved
            ? (_vm.IsDirty ? "💾 Save as new…" : "✔ Saved")
            : (_vm.IsDirty ? "💾 Save *" : "💾 Save");
        _save.IsEnabled = !_vm.IsBusy && (!_vm.IsSaved || _vm.IsDirty);
        AvaloniaControls.ToolTip.SetTip(_save, _vm.IsSaved
            ? "Saved reports are never overwritten - your changes are saved as a new report (Ctrl+S)"
            : "Save this new report (Ctrl+S)");
        // The samples list is reassigned, as a copy, only when its item count differs from the
        // view model's template count.
        if (_samples.ItemCount != _vm.Templates.Count)
            _samples.ItemsSource = _vm.Templates.ToList();
        // An error message wins. Otherwise the problems are joined into one line, but only once
        // the report has columns, so a fresh empty report shows the status message instead.
        _status.Text = _vm.ErrorMessage
            ?? (_vm.Problems.Count > 0 && _vm.Definition.Columns.Count > 0 ? string.Join(" ", _vm.Problems) : _vm.StatusMessage ?? string.Empty);
        // Errors get a separate colour from ordinary status text.
        _status.Foreground = _vm.ErrorMessage != null
            ? new SolidColorBrush(Avalonia.Media.Color.Parse("#B42318"))
            : new SolidColorBrush(Avalonia.Media.Color.Parse("#344054"));
    }

    // -- The design surface ------------------------------------------------------------

    private List<ReportKeyOption> KeyOptions() =>
    [
        .. _vm!.Definition.Columns.Where(c => !string.IsNullOrWhiteSpace(c.Formula))
            .Select(c => new ReportKeyOption(c.Id, c.Label, "Calculated columns")),
        .. (_vm.Source?.Fields ?? []).Select(f => new ReportKeyOption(f.Key, f.Label + "  (" + f.Group + ")", f.Group)),
    ];

    /// <summary>What may be written in a formula: the source fields and the columns defined
    /// BEFORE <paramref name="upTo"/>, since a formula column cannot use itself or a later one.
    /// <paramref name="upTo"/> is the column's id, or <c>null</c> when a column is being added.</summary>
    private List<ReportKeyOption> FormulaOptions(string? upTo)
    {
        // When upTo is null, all columns are offered. A found id keeps only the columns before it.
        // An unknown id gives -1, and all columns are offered. Example: with columns A, B, C and
        // upTo set to B's id, the index is 1, so only A is listed. Columns are keyed by their
        // heading, because formulas refer to columns by label in brackets, and columns with blank
        // headings are left out.
        var columns = _vm!.Definition.Columns;
        var index = upTo == null ? columns.Count : columns.FindIndex(c => c.Id == upTo);
        return
        [
            .. columns.Take(index < 0 ? columns.Count : index).Where(c => !string.IsNullOrWhiteSpace(c.Label))
                .Select(c => new ReportKeyOption(c.Label, c.Label + "  (column)", "Columns")),
            .. (_vm.Source?.Fields ?? []).Select(f => new ReportKeyOption(f.Key, f.Label + "  (" + f.Group + ")", f.Group)),
        ];
    }

    /// <summary>
    /// A searchable picker over calculated columns (by id) and source fields (by key), used for
    /// filter fields, groups and sorts. The current key is preselected.
    /// </summary>
    private SearchMemberFilter KeyPicker(string current, Action<string> set, string placeholder, double width = 220)
    {
        var options = KeyOptions();
        var box = new SearchMemberFilter
        {
            ItemsSource = options, DisplayMember = "Name", SearchMembers = "Key,Group",
            PlaceholderText = placeholder, Width = width, SelectedItem = options.FirstOrDefault(o => o.Key == current),
        };
        box.PropertyChanged += (_, e) =>
        {
            // The initial SelectedItem is set before this handler is attached, so it does not
            // fire. Later picks call set only for a key different from the one at render time.
            if (e.Property == SearchMemberFilter.SelectedItemProperty && box.SelectedItem is ReportKeyOption o && o.Key != current) set(o.Key);
        };
        return box;
    }

    /// <summary>
    /// The shown index is the position of current in values. An unknown value gives IndexOf -1,
    /// which Math.Max turns into 0; for example, a missing format shows "Default". The handler is
    /// attached after the initial index, and it calls set only when the chosen value differs from
    /// current.
    /// </summary>
    private static AvaloniaControls.ComboBox Choice(string[] values, string[] names, string current, Action<string> set, double width = 150)
    {
        var box = new AvaloniaControls.ComboBox { ItemsSource = names, SelectedIndex = Math.Max(0, Array.IndexOf(values, current)), Width = width };
        box.SelectionChanged += (_, _) => { if (box.SelectedIndex >= 0 && values[box.SelectedIndex] != current) set(values[box.SelectedIndex]); };
        return box;
    }

    /// <summary>A text box whose value is committed when it loses focus.</summary>
    private static AvaloniaControls.TextBox Commits(string value, Action<string> commit, double width, string? watermark = null)
    {
        var t = new AvaloniaControls.TextBox { Text = value ?? string.Empty, Width = width, Watermark = watermark };
        void Apply() { if ((t.Text ?? string.Empty) != (value ?? string.Empty)) commit(t.Text ?? string.Empty); }
        t.LostFocus += (_, _) => Apply();
        // Enter is marked handled so handlers further up do not also react to it.
        t.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { Apply(); e.Handled = true; } };
        return t;
    }

    /// <summary>
    /// The "primary" class lets styles pick out the main buttons; the tip is attached only when
    /// given.
    /// </summary>
    private static AvaloniaControls.Button Btn(string text, bool primary = false, string? tip = null)
    {
        var b = new AvaloniaControls.Button { Content = text, Padding = new Thickness(10, 5), VerticalAlignment = VerticalAlignment.Center };
        if (primary) b.Classes.Add("primary");
        if (tip != null) AvaloniaControls.ToolTip.SetTip(b, tip);
        return b;
    }

    /// <summary>
    /// Lays out controls side by side with fixed spacing.
    /// </summary>
    private static AvaloniaControls.Control Row(params AvaloniaControls.Control[] cs)
    {
        var panel = new AvaloniaControls.StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var c in cs) panel.Children.Add(c);
        return panel;
    }

    /// <summary>
    /// A small muted caption above a control, used for the bar inputs and the dialog fields.
    /// </summary>
    private static AvaloniaControls.Control Labeled(string label, AvaloniaControls.Control c) =>
        new AvaloniaControls.StackPanel
        {
            Spacing = 2,
            Children = { new AvaloniaControls.TextBlock { Text = label, FontSize = 11, Foreground = Muted }, c },
        };

    /// <summary>Rebuilds the columns, filters and groups tabs from the definition.</summary>
    private void RenderDesign()
    {
        // The bar is refreshed first, and all three panels are emptied, so a closed report leaves
        // the tabs blank.
        RefreshBar();
        _columns.Children.Clear();
        _filters.Children.Clear();
        _groups.Children.Clear();
        if (_vm == null || !_vm.IsOpen) return;
        // The view model is captured locally, so the lambdas below keep using this instance even
        // if Attach swaps _vm later.
        var vm = _vm;
        var def = vm.Definition;

        // New columns can only come from source fields; calculated columns use the separate
        // button.
        var columnFields = (vm.Source?.Fields ?? [])
            .Select(f => new ReportKeyOption(f.Key, f.Label + "  (" + f.Group + ")", f.Group)).ToList();
        var add = new SearchMemberFilter
        {
            ItemsSource = columnFields, DisplayMember = "Name", SearchMembers = "Key,Group",
            PlaceholderText = "Add a column - choose a field", Width = 320,
        };
        // Picking a field looks it up by key in the current source and adds a column built from
        // it. A key not found in the source adds nothing.
        add.PropertyChanged += (_, e) =>
        {
            if (e.Property != SearchMemberFilter.SelectedItemProperty || add.SelectedItem is not ReportKeyOption o) return;
            var field = vm.Source?.Fields.FirstOrDefault(x => x.Key == o.Key);
            if (field != null) vm.Edit(d => ReportDefinitionEditing.AddColumn(d, ReportDefinitionEditing.ColumnFor(field)));
        };
        var addFormula = Btn("ƒ Add calculated column");
        addFormula.Click += async (_, _) => await FormulaColumnAsync(null);
        _columns.Children.Add(Row(add, addFormula));
        // The header captions appear only once columns exist. Their widths match the heading,
        // shows, format and total controls in each row.
        if (def.Columns.Count > 0)
        {
            _columns.Children.Add(Row(
                new AvaloniaControls.TextBlock { Text = "Heading", Width = 170, FontSize = 11, Foreground = Muted },
                new AvaloniaControls.TextBlock { Text = "Shows", Width = 210, FontSize = 11, Foreground = Muted },
                new AvaloniaControls.TextBlock { Text = "Format", Width = 170, FontSize = 11, Foreground = Muted },
                new AvaloniaControls.TextBlock { Text = "Total", Width = 150, FontSize = 11, Foreground = Muted }));
        }
        for (var i = 0; i < def.Columns.Count; i++)
        {
            var c = def.Columns[i];
            // Handlers find the column by id inside Edit, so they change the column in the
            // definition Edit passes in, not the object captured here.
            var id = c.Id;
            // A field column shows the field's label, or the raw field key when the source has no
            // such field. A calculated column shows its formula as a button that opens the edit
            // dialog.
            AvaloniaControls.Control shows = !string.IsNullOrEmpty(c.Field)
                ? new AvaloniaControls.TextBlock
                {
                    Text = vm.Source?.Fields.FirstOrDefault(f => f.Key == c.Field)?.Label ?? c.Field,
                    Width = 210, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                }
                : new AvaloniaControls.Button
                {
                    Content = "= " + c.Formula, Width = 210, HorizontalContentAlignment = HorizontalAlignment.Left,
                    FontFamily = new FontFamily("Consolas, Courier New, monospace"),
                };
            if (shows is AvaloniaControls.Button formulaButton)
                formulaButton.Click += async (_, _) => await FormulaColumnAsync(def.Columns.FirstOrDefault(x => x.Id == id));

            // Up is disabled on the first row and down on the last, so a move never goes past
            // either end.
            var up = Btn("▲"); up.IsEnabled = i > 0;
            up.Click += (_, _) => vm.Edit(d => ReportDefinitionEditing.MoveColumn(d, id, -1));
            var down = Btn("▼"); down.IsEnabled = i < def.Columns.Count - 1;
            down.Click += (_, _) => vm.Edit(d => ReportDefinitionEditing.MoveColumn(d, id, 1));
            var remove = Btn("✕");
            remove.Click += (_, _) => vm.Edit(d => ReportDefinitionEditing.RemoveColumn(d, id));
            var hide = new AvaloniaControls.CheckBox { Content = "Hide", IsChecked = c.Hidden };
            // Edit finds the column with First, which throws if the id is missing from the
            // definition passed in.
            hide.IsCheckedChanged += (_, _) => vm.Edit(d => d.Columns.First(x => x.Id == id).Hidden = hide.IsChecked == true);
            // Field columns get the first six totals (none to max). Calculated columns also get
            // "Formula on totals". The names are cut to the same length to keep the pairing.
            var formats = string.IsNullOrWhiteSpace(c.Formula) ? Totals.Take(6).ToArray() : Totals;
            _columns.Children.Add(Row(
                Commits(c.Label, v => vm.Edit(d => d.Columns.First(x => x.Id == id).Label = v), 170),
                shows,
                Choice(Formats, FormatNames, c.Format ?? string.Empty, v => vm.Edit(d => d.Columns.First(x => x.Id == id).Format = v.Length == 0 ? null : v), 170),
                Choice(formats, [.. TotalNames.Take(formats.Length)], c.Total, v => vm.Edit(d => d.Columns.First(x => x.Id == id).Total = v), 150),
                hide, up, down, remove));
        }

        // Filters
        for (var i = 0; i < def.Filters.Count; i++)
        {
            // Filter handlers address the filter by the position it had when the tab was drawn.
            var index = i;
            var filter = def.Filters[index];
            // The number of value boxes comes from the operator: one or more shows the Value box,
            // and exactly two adds the "and" box.
            var count = ReportDefinitionEditing.ValuesOf(filter.Op);
            var line = new AvaloniaControls.StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            line.Children.Add(KeyPicker(filter.Field, k => vm.Edit(d => d.Filters[index].Field = k), "Field"));
            line.Children.Add(Choice(Ops, OpNames, filter.Op, op => vm.Edit(d => d.Filters[index].Op = op), 190));
            if (count >= 1) line.Children.Add(Commits(filter.Value, v => vm.Edit(d => d.Filters[index].Value = v), 170, "Value"));
            if (count == 2) line.Children.Add(Commits(filter.Value2, v => vm.Edit(d => d.Filters[index].Value2 = v), 150, "and"));
            var remove = Btn("✕");
            remove.Click += (_, _) => vm.Edit(d => d.Filters.RemoveAt(index));
            line.Children.Add(remove);
            _filters.Children.Add(line);
        }
        var addFilter = Btn("＋ Add filter");
        // A new filter starts with no field, the "is" operator and an empty value.
        addFilter.Click += (_, _) => vm.Edit(d => d.Filters.Add(new ReportFilter { Field = string.Empty, Op = "eq", Value = string.Empty }));
        _filters.Children.Add(addFilter);
        _filters.Children.Add(new AvaloniaControls.TextBlock { Text = "Dates are written yyyy-mm-dd. All filters must match. For \"either / or\" conditions use a formula:", FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap });
        // The filter formula passes null for upTo, so every column with a heading and every source
        // field can be inserted.
        _filters.Children.Add(FormulaEditor(def.FilterFormula, null, v => vm.Edit(d => d.FilterFormula = v), "e.g. OR([Amount] > 50000, CONTAINS([Party], \"Traders\"))"));

        // Grouping, sorting, totals
        var groupLine = new AvaloniaControls.StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Draws one picker per existing group plus one empty slot, up to three. For example, 0
        // groups give 1 picker, 2 give 3, and 3 give 3. Choosing in an existing slot replaces that
        // group, and choosing in the empty slot appends one.
        for (var i = 0; i < Math.Min(3, def.GroupBy.Count + 1); i++)
        {
            var index = i;
            var current = index < def.GroupBy.Count ? def.GroupBy[index] : string.Empty;
            var pick = KeyPicker(current, k => vm.Edit(d =>
            {
                var groups = d.GroupBy.ToList();
                if (index < groups.Count) groups[index] = k; else groups.Add(k);
                ReportDefinitionEditing.SetGroups(d, groups);
            }), index == 0 ? "Group by" : "then by", 200);
            groupLine.Children.Add(pick);
            // Only filled slots get a remove button; removing one closes the gap in the list
            // passed to SetGroups.
            if (index < def.GroupBy.Count)
            {
                var clear = Btn("✕");
                clear.Click += (_, _) => vm.Edit(d => { var groups = d.GroupBy.ToList(); groups.RemoveAt(index); ReportDefinitionEditing.SetGroups(d, groups); });
                groupLine.Children.Add(clear);
            }
        }
        _groups.Children.Add(groupLine);
        // The summary option needs at least one group, so it is disabled without groups. The
        // handler also stores false whenever the definition has no groups.
        var summary = new AvaloniaControls.CheckBox
        {
            Content = "Show group totals only (summary)", IsChecked = def.SummaryOnly,
            IsEnabled = def.GroupBy.Count > 0,
        };
        summary.IsCheckedChanged += (_, _) => vm.Edit(d => d.SummaryOnly = summary.IsChecked == true && d.GroupBy.Count > 0);
        _groups.Children.Add(summary);
        // Each sort handler addresses its sort by the index it had when drawn.
        for (var i = 0; i < def.Sort.Count; i++)
        {
            var index = i;
            var sort = def.Sort[index];
            var clear = Btn("✕");
            clear.Click += (_, _) => vm.Edit(d => d.Sort.RemoveAt(index));
            _groups.Children.Add(Row(
                KeyPicker(sort.Key, k => vm.Edit(d => d.Sort[index].Key = k), index == 0 ? "Sort by" : "then by"),
                Choice(["asc", "desc"], ["A to Z / smallest first", "Z to A / largest first"], sort.Desc ? "desc" : "asc",
                    v => vm.Edit(d => d.Sort[index].Desc = v == "desc"), 180),
                clear));
        }
        var addSort = Btn("＋ Add sort");
        // Add sort is disabled once five sorts exist.
        addSort.IsEnabled = def.Sort.Count < 5;
        addSort.Click += (_, _) => vm.Edit(d => d.Sort.Add(new ReportSort { Key = string.Empty }));
        _groups.Children.Add(addSort);
        if (def.SummaryOnly)
        {
            _groups.Children.Add(new AvaloniaControls.TextBlock
            { Text = "In a summary, sorting by a column with a total orders the groups by that total (e.g. top customers by sales).", FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap });
        }
        // Non-numbers and negative numbers both become 0, shown as "all". For example, "25" gives
        // 25, while "-5" and "abc" give 0.
        var top = Commits(def.Top.ToString(), v => vm.Edit(d => { d.Top = int.TryParse(v, out var n) ? Math.Max(0, n) : 0; }), 90);
        var grand = new AvaloniaControls.CheckBox { Content = "Grand total line", IsChecked = def.ShowGrandTotal };
        grand.IsCheckedChanged += (_, _) => vm.Edit(d => d.ShowGrandTotal = grand.IsChecked == true);
        // The caption follows the summary setting, because in a summary the limit counts groups
        // instead of rows.
        _groups.Children.Add(Row(Labeled(def.SummaryOnly ? "Top groups (0 = all)" : "Top rows (0 = all)", top), grand));
    }

    /// <summary>A formula box (filter or calculated column) with pickers that insert fields
    /// and functions. Writes back when the box loses focus.</summary>
    private AvaloniaControls.Control FormulaEditor(string? value, string? upTo, Action<string?> set, string? watermark)
    {
        // A multi-line monospace formula box, with a field picker and a function picker under it.
        var box = new AvaloniaControls.TextBox
        {
            Text = value ?? string.Empty, Watermark = watermark,
            FontFamily = new FontFamily("Consolas, Courier New, monospace"), TextWrapping = TextWrapping.Wrap,
            MinHeight = 36,
        };
        // Blank text becomes null, and other text is trimmed. set runs only when the result
        // differs from the original value normalised the same way. For example, an original of "
        // [A] " and text "[A]" give no change.
        void Commit() { var v = string.IsNullOrWhiteSpace(box.Text) ? null : box.Text.Trim();
            if (v != (string.IsNullOrWhiteSpace(value) ? null : value.Trim())) set(v); }
        box.LostFocus += (_, _) => Commit();

        // upTo limits which columns can be inserted (see FormulaOptions).
        var options = FormulaOptions(upTo);
        var keys = new SearchMemberFilter
        {
            ItemsSource = options, DisplayMember = "Name", SearchMembers = "Key,Group",
            PlaceholderText = "Insert field", Width = 200,
        };
        // A chosen key is inserted in brackets, then the picker clears so the same key can be
        // chosen again. That clearing fires this handler with no item, which returns.
        keys.PropertyChanged += (_, e) =>
        {
            if (e.Property != SearchMemberFilter.SelectedItemProperty || keys.SelectedItem is not ReportKeyOption o) return;
            InsertIntoFormula("[" + o.Key + "]");
            keys.SelectedItem = null;
        };
        // Function names come from the view model. Choosing one inserts the name and an opening
        // parenthesis.
        var functions = new AvaloniaControls.ComboBox
        {
            ItemsSource = _vm!.Functions, PlaceholderText = "Function", Width = 120,
        };
        // Resetting the index to -1 fires this handler again with no string, which returns, and
        // lets the same function be chosen again.
        functions.SelectionChanged += (_, _) =>
        {
            if (functions.SelectedItem is not string name) return;
            InsertIntoFormula(name + "(");
            functions.SelectedIndex = -1;
        };
        // Adds a space first, unless the text is empty or ends in whitespace, "(" or ",". For
        // example, "[Amount] -" plus "[Cost]" gives "[Amount] - [Cost]", while "IF(" plus "[Cost]"
        // gives "IF([Cost]". Focus returns to the box, so the later focus loss commits the text.
        void InsertIntoFormula(string text)
        {
            var current = box.Text ?? string.Empty;
            box.Text = current.Length > 0 && !char.IsWhiteSpace(current[^1]) && current[^1] != '(' && current[^1] != ','
                ? current + " " + text
                : current + text;
            box.CaretIndex = box.Text.Length;
            box.Focus();
        }

        var panel = new AvaloniaControls.StackPanel();
        panel.Spacing = 4;
        panel.Children.Add(box);
        panel.Children.Add(Row(keys, functions));
        // Tag holds the text box so the calculated column dialog can read the current text
        // directly, without waiting for focus loss.
        panel.Tag = box;
        return panel;
    }

    /// <summary>Adds a calculated column, or edits the chosen one.</summary>
    private async Task FormulaColumnAsync(ReportColumn? existing)
    {
        // The dialog needs a Window owner; without one, or without a view model, nothing happens.
        if (_vm == null || AvaloniaControls.TopLevel.GetTopLevel(this) is not AvaloniaControls.Window owner) return;
        var creating = existing == null;
        // A new calculated column gets a fresh id, the "money" type and a "sum" total. The column
        // itself is not changed here; the dialog edits local copies.
        var column = existing ?? new ReportColumn { Id = ReportDefinitionEditing.NewId(), Label = string.Empty, Formula = string.Empty, Type = "money", Total = "sum" };
        var label = new AvaloniaControls.TextBox { Text = column.Label, Watermark = "Heading", MaxLength = 80 };
        var formula = column.Formula;
        // When creating, upTo is null and every existing column can be used. When editing, only
        // columns before this one are offered. The editor writes back into the local formula.
        var editor = FormulaEditor(column.Formula, creating ? null : column.Id, v => formula = v, watermark:
            "e.g. [Amount] - [Cost]    or    IF([Cost] = 0, 0, ([Amount] - [Cost]) / [Cost] * 100)");

        // type and total are locals that the two Choice boxes update.
        string type = column.Type ?? "money", total = column.Total;
        var window = DialogWindows.Standard(new AvaloniaControls.Window
        {
            Title = creating ? "Add calculated column" : "Calculated column", Width = 600, SizeToContent = AvaloniaControls.SizeToContent.Height,
            WindowStartupLocation = AvaloniaControls.WindowStartupLocation.CenterOwner, CanResize = false,
        });
        var ok = false;
        var bOk = Btn(creating ? "Add" : "Done", primary: true);
        var bCancel = Btn("Cancel");
        // OK reads the box through Tag, because its focus-loss commit may not have run. Both a
        // heading and a formula are required; otherwise the dialog stays open.
        bOk.Click += (_, _) =>
        {
            formula = (editor.Tag as AvaloniaControls.TextBox)?.Text ?? formula ?? string.Empty;
            formula = formula.Trim();
            if (string.IsNullOrWhiteSpace(label.Text) || string.IsNullOrWhiteSpace(formula)) return;
            ok = true; window.Close();
        };
        // Cancel, or closing the window, leaves ok false, so nothing is applied.
        bCancel.Click += (_, _) => window.Close();
        window.Content = new AvaloniaControls.StackPanel
        {
            Margin = new Thickness(18), Spacing = 10,
            Children =
            {
                Labeled("Heading", label),
                Labeled("Formula - fields and earlier columns in [ ]; division by zero gives 0; checked when the report runs", editor),
                Row(Labeled("Gives", Choice(Types, TypeNames, type, v => type = v, 150)),
                    Labeled("Total", Choice(Totals, TotalNames, total, v => total = v, 200))),
                new AvaloniaControls.TextBlock { Text = "\"Formula on totals\" works the formula out again on the group totals - right for ratios such as margin %, which must not be added up.", FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap },
                Row(bOk, bCancel),
            },
        };
        await window.ShowDialog(owner);
        if (!ok) return;
        // Inside Edit, the column is found by id. If it is missing, because it is new or was
        // removed meanwhile, it is added. Clearing Field makes it a calculated column.
        var id = column.Id;
        var newLabel = label.Text!.Trim();
        var newFormula = formula!;
        _vm.Edit(d =>
        {
            var target = d.Columns.FirstOrDefault(c => c.Id == id);
            if (target == null)
            {
                target = new ReportColumn { Id = id };
                ReportDefinitionEditing.AddColumn(d, target);
            }
            target.Field = null;
            target.Label = newLabel;
            target.Formula = newFormula;
            target.Type = type;
            target.Total = total;
        });
    }

    // -- The result grid ---------------------------------------------------------------

    private void RenderResult()
    {
        // The bar is refreshed, then the grid is emptied before the new result, if any, is laid
        // out.
        RefreshBar();
        _grid.Columns.Clear();
        _grid.ItemsSource = null;
        var result = _vm?.Result;
        if (result == null)
        {
            // Without a result, the hint depends on state: nothing when no report is open, "Click
            // Run" when columns exist, "Add columns" otherwise.
            _resultNote.Text = _vm is { IsOpen: true }
                ? (_vm.Definition.Columns.Count > 0 ? "Click Run (F5) to see the report." : "Add columns, then click Run.")
                : string.Empty;
            return;
        }
        // The Group column appears only when the result has group or total lines, that is, rows
        // whose Kind is not "row".
        if (result.Rows.Any(x => x.Kind != "row"))
            _grid.Columns.Add(new AvaloniaControls.DataGridTextColumn
            {
                Header = "Group", Binding = new Binding("Label"), FontWeight = FontWeight.Bold, MinWidth = 140,
            });
        // Each cell template reads its text by column index. ElementAtOrDefault turns a row with
        // too few cells into empty text. A width of 12 gives a minimum of 84; a width of 0 gives
        // 80.
        for (var i = 0; i < result.Columns.Count; i++)
        {
            var c = result.Columns[i];
            var index = i;
            var column = new AvaloniaControls.DataGridTemplateColumn
            {
                Header = c.Label, MinWidth = c.Width > 0 ? c.Width * 7 : 80,
                CellTemplate = new FuncDataTemplate((row, _) =>
                    new AvaloniaControls.TextBlock
                    {
                        Text = (row as DesignerReportGridRow)?.Cells.ElementAtOrDefault(index) ?? string.Empty,
                        FontWeight = (row as DesignerReportGridRow)?.Weight ?? FontWeight.Normal,
                        TextAlignment = c.Align == "right" ? TextAlignment.Right : TextAlignment.Left,
                        Margin = new Thickness(6, 2), VerticalAlignment = VerticalAlignment.Center,
                    }),
            };
            _grid.Columns.Add(column);
        }
        // At most 5000 rows are bound. Total lines are labelled "Grand total". Group lines are
        // indented three spaces per level and show their count: level 2, "North" and 14 give six
        // spaces, then "North (14)". Plain rows have an empty label and are not shown in bold.
        _grid.ItemsSource = result.Rows.Take(5000).Select(x => new DesignerReportGridRow
        {
            Label = x.Kind == "total" ? "Grand total" : x.Kind == "group" ? new string(' ', x.Level * 3) + x.GroupLabel + (x.Count is { } n ? $" ({n})" : string.Empty) : string.Empty,
            Cells = x.Display.ToArray(),
            Strong = x.Kind != "row",
        }).ToList();
        // The first note always gives the matched and source record counts. The period is added
        // only when the result has both dates.
        var notes = new List<string>
        {
            $"{result.MatchedRowCount:N0} of {result.SourceRowCount:N0} record(s) matched"
            + (result.FromDate != null && result.ToDate != null ? $" - {result.FromDate:dd-MM-yyyy} to {result.ToDate:dd-MM-yyyy}" : string.Empty),
        };
        // Further notes explain a truncated run, a grid cut at 5000 lines and an empty result,
        // followed by the result's own warnings.
        if (result.Truncated) notes.Add("The report is very large and was cut short - add filters, a shorter period, or show only the group totals.");
        if (result.Rows.Count > 5000) notes.Add($"The first {5000:N0} lines are shown - export or print for all of them.");
        if (result.Rows.Count == 0) notes.Add("Nothing matched - check the period and the filters.");
        notes.AddRange(result.Warnings);
        _resultNote.Text = string.Join("   ·   ", notes);
    }

    private async Task<bool> ConfirmAsync(string title, string message)
    {
        // Without a Window owner it returns true, so the action goes ahead without asking. Closing
        // the dialog any way other than Yes returns false.
        if (AvaloniaControls.TopLevel.GetTopLevel(this) is not AvaloniaControls.Window owner) return true;
        var ok = false;
        var window = DialogWindows.Standard(new AvaloniaControls.Window
        {
            Title = title, Width = 420, SizeToContent = AvaloniaControls.SizeToContent.Height,
            WindowStartupLocation = AvaloniaControls.WindowStartupLocation.CenterOwner, CanResize = false,
        });
        var yes = Btn("Yes", primary: true);
        var no = Btn("No");
        yes.Click += (_, _) => { ok = true; window.Close(); };
        no.Click += (_, _) => window.Close();
        window.Content = new AvaloniaControls.StackPanel
        {
            Margin = new Thickness(18), Spacing = 14,
            Children = { new AvaloniaControls.TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, Row(yes, no) },
        };
        await window.ShowDialog(owner);
        return ok;
    }

    // -- Commands ------------------------------------------------------------------------

    private async Task CloseAsync()
    {
        // Commits the typed name first, so unsaved typing triggers the discard question before the
        // report is closed.
        if (_vm == null) return;
        Commit();
        if (_vm.IsDirty && !await ConfirmAsync("Unsaved changes", "You have unsaved changes to this report. Discard them?")) return;
        _vm.Close();
    }

    private async Task SaveAsync()
    {
        // Ignored while busy, with no view model, or without a Window owner to host the name
        // dialog.
        if (_vm == null || _vm.IsBusy || AvaloniaControls.TopLevel.GetTopLevel(this) is not AvaloniaControls.Window owner) return;
        Commit();
        // A saved and unchanged report only gets a status message.
        if (_vm.IsSaved && !_vm.IsDirty)
        {
            _vm.StatusMessage = "No changes to save.";
            return;
        }
        // A report saved once is never overwritten: changes to it are always saved under a new
        // name - asked for, unless the name already in the box is an unused one typed by hand.
        if (!_vm.IsSaved && !string.IsNullOrWhiteSpace(_vm.ReportName) && _vm.IsNameFree(_vm.ReportName))
        {
            await _vm.SaveAsNewAsync(_vm.ReportName);
            return;
        }
        // Every other case asks for a new name, offering a suggestion and the used names, plus the
        // saved name when there is one. A null answer cancels.
        var name = await PrintLayoutDesignerView.AskNewNameAsync(
            owner, "report", _vm.SuggestedName(), _vm.UsedNames, _vm.IsSaved ? _vm.SavedName : null);
        if (name != null) await _vm.SaveAsNewAsync(name);
    }

    private async Task NewAsync()
    {
        // Builds the start choices: a blank report for each data source, and every template.
        if (_vm == null || AvaloniaControls.TopLevel.GetTopLevel(this) is not AvaloniaControls.Window owner) return;
        Commit();
        if (_vm.IsDirty && !await ConfirmAsync("Unsaved changes", "You have unsaved changes to this report. Discard them?")) return;
        var vm = _vm;
        Func<Task>? next = null;
        // Picking a blank choice acts at once through Pick.
        var empty = vm.Sources.Select(s => new StartChoice(
            "Blank - " + s.Name, s.Description, null, () => vm.NewBlank(s))).ToList();
        // Picking a sample only stores next. The open and the run start after the picker has
        // closed, and they are awaited there.
        var samples = vm.Templates.Select(t => new StartChoice(
            t.Name, t.Description, t.Group, () => next = async () =>
            {
                vm.OpenSample(t);
                await vm.RunAsync();
            })).ToList();
        var pick = await StartPickerWindow.AskAsync(owner, "New report",
            "Start from a blank report on the data you need, or from a ready-made report and change it. Nothing is saved until you press Save.",
            empty, $"READY-MADE REPORTS ({samples.Count})", samples, null);
        // A null pick means the picker was dismissed, and nothing changes.
        pick?.Pick();
        if (next != null) await next();
    }

    /// <summary>Opens an existing report: every report this company saved, and also the files
    /// copied into the profiles folder from another computer or installation.</summary>
    private async Task OpenPickerAsync()
    {
        // Reloads the saved list before showing it. If that fails, the error goes to the status
        // box and the picker does not open.
        if (_vm == null || AvaloniaControls.TopLevel.GetTopLevel(this) is not AvaloniaControls.Window owner) return;
        Commit();
        if (_vm.IsDirty && !await ConfirmAsync("Unsaved changes", "You have unsaved changes to this report. Discard them?")) return;
        var vm = _vm;
        try { await vm.RefreshListAsync(); }
        catch (Exception ex) { vm.ErrorMessage = "The saved reports could not be loaded: " + ElraTro.Desktop.Client.ErpApi.Friendly(ex); return; }
        // The folder is read on a thread-pool thread so the window stays responsive.
        var inFolder = await Task.Run(vm.FolderDesigns);
        Func<Task>? next = null;
        var savedGroup = $"Saved reports ({vm.Reports.Count})";
        var folderGroup = $"In the profiles folder - not added yet ({inFolder.Count})";
        // Saved reports are listed first, then folder files not yet in the company. Each choice
        // only stores next, which runs after the picker closes.
        var choices =
            vm.Reports.Select(r => new StartChoice(r.Name,
                string.IsNullOrWhiteSpace(r.Description) ? "Saved in this company" : r.Description,
                savedGroup, () => next = () => vm.OpenAsync(r)))
            .Concat(inFolder.Select(f => new StartChoice(f.Name,
                f.RelativePath(PrintProfileLibrary.Root) + " - opening adds it to this company as a new report"
                + (string.IsNullOrWhiteSpace(f.Description) ? string.Empty : " · " + f.Description),
                folderGroup, () => next = () => vm.OpenFromFolderAsync(f))))
            .ToList();
        var pick = await StartPickerWindow.AskAsync(owner, "Open a report",
            "Your saved reports, and the reports in " + PrintProfileLibrary.Root
            + " that this company does not have yet. Nothing changes until you save.", Array.Empty<StartChoice>(), $"SAVED AND IN THE PROFILES FOLDER ({choices.Count})", choices,
            "Search by name or file (e.g. sales, party, gst)");
        pick?.Pick();
        if (next != null) await next();
    }

    private async Task ExportAsync()
    {
        // Needs a finished result and a storage provider from the top level. Otherwise it does
        // nothing.
        if (_vm?.Result is not { } r || AvaloniaControls.TopLevel.GetTopLevel(this)?.StorageProvider is not IStorageProvider provider) return;
        // The suggested name replaces every character invalid in file names on the current
        // platform with "_", and falls back to "report" when no name is set.
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export the report",
            SuggestedFileName = new string((string.IsNullOrWhiteSpace(_vm.ReportName) ? "report" : _vm.ReportName)
                .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()) + ".csv",
            DefaultExtension = "csv",
            FileTypeChoices = [new FilePickerFileType("CSV (Excel)") { Patterns = ["*.csv"] }],
        });
        if (file == null) return;
        await using var stream = await file.OpenWriteAsync();
        // Written as UTF-8 without a byte-order mark, because the encoding is created with false.
        // Both the writer and the stream are disposed by await using.
        await using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
        await writer.WriteAsync(ReportDefinitionEditing.ToCsv(r));
        _vm.StatusMessage = "Exported to " + file.Name + ".";
    }

    private void Print()
    {
        // Printing needs a result. The title is the report name, or the result's own name when the
        // name box is blank.
        if (_vm?.Result is not { } r) return;
        var title = string.IsNullOrWhiteSpace(_vm.ReportName) ? r.Name : _vm.ReportName;
        var html = ReportDefinitionEditing.ToPrintHtml(r, _vm.CompanyName, title);
        var path = VoucherPrinter.WriteHtml(title, html);
        // The first two size values swap when the report has more than seven columns; the third is
        // 10 / 25.4 either way.
        var size = r.Columns.Count > 7 ? (11.69, (double?)8.27, 10 / 25.4) : (8.27, (double?)11.69, 10 / 25.4);
        // Uses the in-app preview when a preview service exists. Otherwise the HTML file opens
        // with the operating system's default handler through shell execute.
        if (PrintPreviewService.Current is { } preview)
            preview.Show(new PrintJob(title, path, new ElraTro.Desktop.Core.Printing.PrintProfile { Document = "Report" }, null, size, null), false);
        else
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }
}
