/*
 * Builds the pending sales orders screen entirely in code: a header with command buttons, a
 * credit-limit policy box, error and status banners, the orders grid and a loading bar, with a
 * dispatch and payment dialog drawn over them in the same grid cell. Every value and command
 * reaches the controls through bindings by property name against the DataContext, so the view
 * model does the work and this class only lays out. The orders grid is built first and kept in a
 * field, because the column button, the layout and the export, Excel and print helpers all need
 * that one instance.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;
using System.Linq;
using System.Threading.Tasks;
using WinFiles = System.IO.File;

namespace ElraTro.Desktop.App.Views;

public partial class PendingSalesOrdersView : UserControl
{
    /// <summary>
    /// Set once in InitializeComponent before either panel is built; the null-forgiving initial
    /// value only quiets the nullable check until then, and the helpers below still test it for
    /// null before use.
    /// </summary>
    private ErpGrid PendingSalesOrdersViewGrid1 = null!;

    /// <summary>
    /// The grid, the name scope and both layers are all created synchronously here, so the whole
    /// tree exists when the constructor returns.
    /// </summary>
    public PendingSalesOrdersView() => InitializeComponent();

    /// <summary>Builds the order list (toolbar, credit policy, grid) and the dispatch / payment dialog over it.</summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();
        PendingSalesOrdersViewGrid1 = BuildOrdersGrid();
        scope.Register("PendingSalesOrdersViewGrid1", PendingSalesOrdersViewGrid1);

        Content = new Grid
        {
            Children = { BuildMainPanel(), BuildDispatchOverlay() },
        };

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Four rows: header, policy box with banners, the grid in the star row so it takes all
    /// leftover height, and the progress bar. This reads the grid field, so it must run after
    /// BuildOrdersGrid, as InitializeComponent orders it; run first, both the column button's
    /// target and the grid slot would get null.
    /// </summary>
    private Border BuildMainPanel() => new()
    {
        Background = ResourceBrush("SurfaceSoft"),
        Padding = new Thickness(24),
        Child = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Children =
            {
                new Grid
                {
                    // The title text takes the remaining width and may wrap, while the toolbar
                    // column is sized to fit its five buttons.
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 0, 0, 16),
                    Children =
                    {
                        new StackPanel
                        {
                            Spacing = 4,
                            Children =
                            {
                                new TextBlock { Text = "Pending Sales Orders", Classes = { "h1" } },
                                new TextBlock
                                {
                                    Text = "Unbilled sales orders, oldest first: dispatch them (vehicle, driver, delivery status), record payments, and convert to invoices",
                                    Classes = { "subtitle" },
                                    TextWrapping = TextWrapping.Wrap,
                                },
                            },
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            VerticalAlignment = VerticalAlignment.Top,
                            Children =
                            {
                                ToolbarButton("Dispatch / Payment", "OpenDispatchCommand"),
                                ToolbarButton("Refresh", "LoadOrdersCommand"),
                                ToolbarButton("Export CSV", "ExportCsvCommand", "The rows on screen as a CSV file (opens when saved)"),
                                ToolbarButton("Excel", "ExportExcelCommand", "The rows on screen as an Excel sheet with real numbers"),
                                ToolbarButton("Print list", "PrintListCommand", "The rows on screen as a printable page"),
                            },
                        },
                    },
                },
                new StackPanel
                {
                    [Grid.RowProperty] = 1,
                    Spacing = 8,
                    Margin = new Thickness(0, 0, 0, 12),
                    Children =
                    {
                        new Border
                        {
                            Background = ResourceBrush("Surface"),
                            BorderBrush = ResourceBrush("Line"),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(8),
                            Padding = new Thickness(12),
                            Child = new StackPanel
                            {
                                Spacing = 4,
                                Children =
                                {
                                    new CheckBox
                                    {
                                        // IsChecked writes back to StrictCreditLimitEnforcement. The box is
                                        // disabled while CanChangeSalesOrderSettings is false, so it can
                                        // be seen but not changed.
                                        Content = "Strictly block a Party Portal order that would exceed the customer's credit limit",
                                        [!ToggleButton.IsCheckedProperty] = new Binding("StrictCreditLimitEnforcement"),
                                        [!InputElement.IsEnabledProperty] = new Binding("CanChangeSalesOrderSettings"),
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "caption" },
                                        TextWrapping = TextWrapping.Wrap,
                                        Text = "When off (default), a customer can still place an order past their credit limit - they and you both see a warning, but the order still goes through. When on, that order is rejected outright at checkout.",
                                    },
                                },
                            },
                        },
                        MessageBanner("ErrorMessage", "DangerSoft", "DangerLine", "DangerDeep"),
                        MessageBanner("StatusMessage", "MoneySoft", "MoneyLine", "MoneyDeep"),
                    },
                },
                new Border
                {
                    [Grid.RowProperty] = 2,
                    Background = ResourceBrush("Surface"),
                    BorderBrush = ResourceBrush("Line"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8),
                    Child = new DockPanel
                    {
                        Children =
                        {
                            new GridColumnsButton
                            {
                                // Docked to the top so the button sits above the grid; the grid,
                                // as the DockPanel's last child, fills the rest. Its target is the
                                // same instance placed below it, so column choices act on the
                                // visible grid.
                                [DockPanel.DockProperty] = Dock.Top,
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Margin = new Thickness(0, 0, 0, 4),
                                [GridColumnsButton.TargetProperty] = PendingSalesOrdersViewGrid1,
                            },
                            PendingSalesOrdersViewGrid1,
                        },
                    },
                },
                new ProgressBar
                {
                    [Grid.RowProperty] = 3,
                    IsIndeterminate = true,
                    [!Visual.IsVisibleProperty] = new Binding("IsLoading"),
                    Height = 4,
                    Margin = new Thickness(0, 8, 0, 0),
                },
            },
        },
    };

    /// <summary>
    /// Columns are listed explicitly with one-way bindings, so AutoGenerateColumns stays off and
    /// the read-only grid never writes into the rows. ItemsSource follows Orders, and SelectedItem,
    /// which the DataGrid binds two-way by default, keeps the selected row and SelectedOrder in
    /// step both ways.
    /// </summary>
    private ErpGrid BuildOrdersGrid()
    {
        // The Name matches the key registered in the name scope. The Action column's template
        // ignores both of its arguments and builds fresh controls for each cell; the grid gives
        // each cell its row as DataContext, so those controls bind against that order.
        var grid = new ErpGrid
        {
            Name = "PendingSalesOrdersViewGrid1",
            [!DataGrid.ItemsSourceProperty] = new Binding("Orders"),
            [!DataGrid.SelectedItemProperty] = new Binding("SelectedOrder"),
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            GridId = "PendingSalesOrders",
            Columns =
            {
                TextColumn("Order #", "VoucherNumber", new DataGridLength(130)),
                TextColumn("Date", "VoucherDate", new DataGridLength(110), "{0:dd-MMM-yyyy}"),
                TextColumn("Customer / Party", "PartyName", new DataGridLength(2, DataGridLengthUnitType.Star)),
                TextColumn("Items", "ItemCount", new DataGridLength(70), numeric: true),
                TextColumn("Total Amount (₹)", "TotalAmount", new DataGridLength(130), "{0:N2}", numeric: true),
                new DataGridTextColumn
                {
                    Header = "Delivery",
                    Binding = new Binding("DeliveryStatus") { Converter = EnumDisplayConverters.Spaced, Mode = BindingMode.OneWay },
                    Width = new DataGridLength(120),
                },
                TextColumn("Vehicle", "DeliveryVehicleNumber", new DataGridLength(110)),
                TextColumn("Driver", "DriverName", new DataGridLength(120)),
                TextColumn("Expected", "ExpectedDeliveryDate", new DataGridLength(110), "{0:dd-MMM-yyyy}"),
                TextColumn("Narration", "Narration", new DataGridLength(1, DataGridLengthUnitType.Star)),
                new DataGridTemplateColumn
                {
                    Header = "Action",
                    Width = new DataGridLength(230),
                    CellTemplate = new FuncDataTemplate<object>((_, _) => BuildOrderActions()),
                },
            },
        };
        // DoubleTapped bubbles up from any part of the grid, so the handler receives taps on
        // headers and empty space as well as on rows.
        grid.DoubleTapped += OnDataGridDoubleTapped;
        return grid;
    }

    /// <summary>
    /// Second child of the root Grid, so it shares the main panel's cell and draws on top of it
    /// whenever IsDispatchOpen is true. The half-transparent black backdrop has a background, so it
    /// takes pointer input and the list behind cannot be clicked while the dialog shows. MaxWidth
    /// 980 and the 40-pixel margin keep the card inside the window, and the ScrollViewer lets the
    /// tall form scroll in a short window.
    /// </summary>
    private Border BuildDispatchOverlay() => new()
    {
        [!Visual.IsVisibleProperty] = new Binding("IsDispatchOpen"),
        Background = new ImmutableSolidColorBrush(0x80000000),
        Child = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20),
            Margin = new Thickness(40),
            MaxWidth = 980,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        new Grid
                        {
                            // The title from DispatchTitle fills the wide column. The ✕ in the
                            // auto column runs CloseDispatchCommand, the same command as Cancel,
                            // so both ways out close the dialog identically.
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            Children =
                            {
                                new TextBlock { [!TextBlock.TextProperty] = new Binding("DispatchTitle"), Classes = { "h2" } },
                                new Button
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "ghost" },
                                    Content = "✕",
                                    [!Button.CommandProperty] = new Binding("CloseDispatchCommand"),
                                },
                            },
                        },
                        new Border
                        {
                            Background = ResourceBrush("DangerSoft"),
                            CornerRadius = new CornerRadius(6),
                            Padding = new Thickness(8),
                            [!Visual.IsVisibleProperty] = new Binding("DispatchError") { Converter = StringConverters.IsNotNullOrEmpty },
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("DispatchError"),
                                Foreground = ResourceBrush("DangerDeep"),
                                TextWrapping = TextWrapping.Wrap,
                            },
                        },
                        SectionLabel("Delivery"),
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
                            Children =
                            {
                                Field("Delivery Status", new ComboBox
                                {
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("StatusOptions"),
                                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("DispatchStatus"),
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                }, 0),
                                Field("Expected Delivery", DatePicker("ExpectedDeliveryDate"), 1),
                                Field("Dispatched On", DatePicker("DispatchedDate"), 2),
                                Field("Delivered On", DatePicker("DeliveredDate"), 3, gap: false),
                            },
                        },
                        SectionLabel("Own vehicle"),
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
                            Children =
                            {
                                Field("Fleet Vehicle", new SearchComboBox
                                {
                                    [!SearchComboBox.ItemsSourceProperty] = new Binding("VehicleChoices"),
                                    [!SearchComboBox.SelectedItemProperty] = new Binding("SelectedVehicle"),
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                }, 0),
                                Field("Vehicle Number", new TextBox
                                {
                                    [!TextBox.TextProperty] = new Binding("VehicleNumber"),
                                    Watermark = "e.g. KA01AB1234",
                                }, 1),
                                Field("Driver", new SearchComboBox
                                {
                                    [!SearchComboBox.ItemsSourceProperty] = new Binding("DriverChoices"),
                                    [!SearchComboBox.SelectedItemProperty] = new Binding("SelectedDriver"),
                                    HorizontalAlignment = HorizontalAlignment.Stretch,
                                }, 2),
                                Field("Driver Name", new TextBox { [!TextBox.TextProperty] = new Binding("DriverName") }, 3, gap: false),
                            },
                        },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,2*"),
                            Children =
                            {
                                Field("Driver Contact Number", new TextBox { [!TextBox.TextProperty] = new Binding("DriverPhone") }, 0),
                                Field("GPS Tracking ID / Link", new TextBox
                                {
                                    [!TextBox.TextProperty] = new Binding("GpsTrackingId"),
                                    Watermark = "Shown to the customer as a Track vehicle link",
                                }, 1, gap: false),
                            },
                        },
                        SectionLabel("Courier"),
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,*"),
                            Children =
                            {
                                Field("Courier / Carrier", new TextBox { [!TextBox.TextProperty] = new Binding("CourierName") }, 0),
                                Field("Tracking Number", new TextBox { [!TextBox.TextProperty] = new Binding("TrackingNumber") }, 1, gap: false),
                            },
                        },
                        Field("Note to customer (optional)", new TextBox
                        {
                            [!TextBox.TextProperty] = new Binding("DeliveryNotes"),
                            AcceptsReturn = true,
                            Height = 54,
                            TextWrapping = TextWrapping.Wrap,
                        }, 0, gap: false),
                        BuildPaymentSection(),
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Spacing = 8,
                            Children =
                            {
                                new Button
                                {
                                    // Cancel and Save sit right-aligned under the form. A
                                    // non-empty DispatchError appears in the red box at the top of
                                    // the card and is hidden again while that text is null or
                                    // empty.
                                    Classes = { "secondary" },
                                    Content = "Cancel",
                                    [!Button.CommandProperty] = new Binding("CloseDispatchCommand"),
                                },
                                new Button
                                {
                                    Classes = { "primary" },
                                    Content = "Save Dispatch Details",
                                    [!Button.CommandProperty] = new Binding("SaveDispatchCommand"),
                                },
                            },
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// Static because every value comes from bindings, which resolve against the overlay's
    /// DataContext. The whole section is hidden when HasPayment is false.
    /// </summary>
    private static Border BuildPaymentSection() => new()
    {
        Background = ResourceBrush("SurfaceSoft"),
        BorderBrush = ResourceBrush("Line"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(12),
        [!Visual.IsVisibleProperty] = new Binding("HasPayment"),
        Child = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                SectionLabel("Payment"),
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
                    Children =
                    {
                        AmountCell(0, Caption("Order Value"), "Payment.OrderValue", FontWeight.SemiBold, null),
                        AmountCell(1, Caption("Paid"), "Payment.PaidAmount", FontWeight.SemiBold, "MoneyDeep"),
                        AmountCell(2, Caption("Awaiting bank credit"), "Payment.AwaitingCreditAmount", FontWeight.SemiBold, "WarningDeep"),
                        AmountCell(3, new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Payment.PaymentStatus") { StringFormat = "Balance due ({0})" },
                            Classes = { "caption" },
                        }, "Payment.BalanceDue", FontWeight.Bold, "DangerDeep"),
                    },
                },
                new ErpGrid
                {
                    [!DataGrid.ItemsSourceProperty] = new Binding("Payments"),
                    AutoGenerateColumns = false,
                    IsReadOnly = true,
                    MaxHeight = 150,
                    [!Visual.IsVisibleProperty] = new Binding("HasPayments"),
                    GridId = "OrderPayments",
                    Columns =
                    {
                        TextColumn("Method", "Method", new DataGridLength(90)),
                        TextColumn("Amount (₹)", "Amount", new DataGridLength(110), "{0:N2}", numeric: true),
                        TextColumn("Reference / UTR", "Reference", new DataGridLength(1, DataGridLengthUnitType.Star)),
                        TextColumn("Bank Status", "ReconStatus", new DataGridLength(120)),
                        TextColumn("Receipt", "ReceiptVoucherNumber", new DataGridLength(110)),
                        TextColumn("Recorded By", "RecordedBy", new DataGridLength(120)),
                    },
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,140,Auto,*,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            // The row has five columns: this label, a fixed 140-wide amount box,
                            // the UTR label, the reference box taking the leftover width and the
                            // Record button. The label carries no column index, so it sits in
                            // column 0. The amount cannot go below 0 and shows two decimals, with
                            // no spinner buttons.
                            Text = "Record UPI payment received:",
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(0, 0, 8, 0),
                        },
                        new NumericUpDown
                        {
                            [Grid.ColumnProperty] = 1,
                            [!NumericUpDown.ValueProperty] = new Binding("UpiAmount"),
                            Minimum = 0m,
                            FormatString = "N2",
                            ShowButtonSpinner = false,
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 2,
                            Text = "UTR",
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(10, 0, 6, 0),
                        },
                        new TextBox
                        {
                            [Grid.ColumnProperty] = 3,
                            [!TextBox.TextProperty] = new Binding("UpiUtr"),
                            Watermark = "12-digit UPI reference (optional)",
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 4,
                            Classes = { "secondary" },
                            Content = "Record",
                            [!Button.CommandProperty] = new Binding("RecordUpiPaymentCommand"),
                            Margin = new Thickness(8, 0, 0, 0),
                        },
                    },
                },
            },
        },
    };

    /// <summary>
    /// Looks the key up in application resources once, at build time, so a later change to that
    /// resource does not reach the control. Gives null when there is no application, no such key,
    /// or a resource that is not a brush, and that null is then assigned as is.
    /// </summary>
    private static IBrush? ResourceBrush(string key) => Application.Current?.FindResource(key) as IBrush;

    /// <summary>
    /// Command binds by name against the DataContext, so a name the view model lacks leaves the
    /// button with no command. The tooltip is attached only when a tip is given, so Dispatch /
    /// Payment and Refresh have none.
    /// </summary>
    private static Button ToolbarButton(string text, string command, string? tip = null)
    {
        var button = new Button
        {
            Classes = { "secondary" },
            Content = text,
            [!Button.CommandProperty] = new Binding(command),
        };
        if (tip is not null) ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// Binds the same path twice: once through IsNotNullOrEmpty for visibility and once for the
    /// text. So ErrorMessage set to null or empty hides the red banner, and any other text shows
    /// it. The three colour arguments are resource keys, not colours.
    /// </summary>
    private static Border MessageBanner(string path, string background, string border, string foreground) => new()
    {
        Background = ResourceBrush(background),
        BorderBrush = ResourceBrush(border),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(12),
        [!Visual.IsVisibleProperty] = new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty },
        Child = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(path),
            Foreground = ResourceBrush(foreground),
            TextWrapping = TextWrapping.Wrap,
        },
    };

    /// <summary>
    /// Sets only the text and a style class; any look comes from whatever styles target 'label' and
    /// 'caption'.
    /// </summary>
    private static TextBlock SectionLabel(string text) => new() { Text = text, Classes = { "label" } };

    private static TextBlock Caption(string text) => new() { Text = text, Classes = { "caption" } };

    /// <summary>
    /// Stacks a caption above an input and sets the Grid column on the stack. That column only
    /// counts inside a Grid: the note box sits in a StackPanel, so its 0 is ignored. gap adds a
    /// 10-pixel right margin between neighbours, and the last field of each row passes gap: false.
    /// In the four-column delivery row, columns 0 to 2 get the margin and column 3 ends flush.
    /// </summary>
    private static StackPanel Field(string caption, Control input, int column, bool gap = true) => new()
    {
        [Grid.ColumnProperty] = column,
        Spacing = 4,
        Margin = gap ? new Thickness(0, 0, 10, 0) : default,
        Children = { Caption(caption), input },
    };

    /// <summary>
    /// SelectedDate is bound through OffsetToDateTime and shown as dd-MMM-yyyy, the same pattern as
    /// the grid's date columns, so a date reads alike in the list and in the dialog.
    /// </summary>
    private static CalendarDatePicker DatePicker(string path) => new()
    {
        [!CalendarDatePicker.SelectedDateProperty] = new Binding(path) { Converter = DateConverters.OffsetToDateTime },
        SelectedDateFormat = CalendarDatePickerFormat.Custom,
        CustomDateFormatString = "dd-MMM-yyyy",
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    /// <summary>
    /// The caption is a Control rather than text so the balance cell can pass a bound caption. The
    /// amount is formatted as '₹ {0:N2}', so 12345.5 shows as ₹ 12,345.50 under a culture that
    /// groups thousands with a comma. A null foreground key skips the assignment and keeps the
    /// inherited text colour.
    /// </summary>
    private static StackPanel AmountCell(int column, Control caption, string path, FontWeight weight, string? foreground)
    {
        var value = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(path) { StringFormat = "₹ {0:N2}" },
            FontWeight = weight,
        };
        if (foreground is not null) value.Foreground = ResourceBrush(foreground);
        return new StackPanel
        {
            [Grid.ColumnProperty] = column,
            Children = { caption, value },
        };
    }

    private static DataGridTextColumn TextColumn(string header, string path, DataGridLength width, string? format = null, bool numeric = false)
    {
        // A null format leaves the bound value's default text. One-way, as the Delivery column: a grid
        // column binds two-way otherwise and writes its shown text back into the row.
        var column = new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path) { StringFormat = format, Mode = BindingMode.OneWay },
            Width = width,
        };
        // Numeric columns get the 'num' class on their cells; whatever that class changes comes
        // from styles that target it.
        if (numeric) column.CellStyleClasses.Add("num");
        return column;
    }

    /// <summary>Edit the column headings via the suite's shared dialog.</summary>
    private async System.Threading.Tasks.Task EditColumnsAsync()
    {
        // Does nothing unless the DataContext is a PendingSalesOrdersViewModel, for example before
        // a view model is set or when another type is there.
        if (DataContext is PendingSalesOrdersViewModel vm)
            await ElraTro.Desktop.App.ColumnEditor.ShowAsync(this, vm, () => { }); // (the view model keeps no column set to re-apply)
    }

    /// <summary>Open the grid's Excel view (real numbers, filters, fit-to-page) beside it.</summary>
    private async System.Threading.Tasks.Task OpenExcelAsync()
    {
        // Nothing happens if the grid is missing or the view is not yet inside a Window, because
        // the Excel view is opened against a window.
        if (PendingSalesOrdersViewGrid1 is null) return;
        var wn = this.FindAncestorOfType<Window>();
        if (wn is null) return;
        // Passes this grid instance itself, so the Excel view works from the rows and columns as
        // the grid holds them, with A4 set as the page size.
        await ElraTro.Desktop.App.Controls.GridExcelView.OpenAsync(wn, PendingSalesOrdersViewGrid1, new ElraTro.Desktop.App.Controls.ExcelReportOptions
        {
            Title = "Pending sales orders",
            PageSize = "A4",
            Subtitle = "", // (the pending-orders view model has no scope line)
        });
    }

    /// <summary>Print the grid: CSS paginates it, headers repeat per page, with a company head.</summary>
    private async System.Threading.Tasks.Task PrintGridAsync()
    {
        // The same guards as the Excel path apply: without the grid or a host window, the print is
        // skipped.
        if (PendingSalesOrdersViewGrid1 is null) return;
        var wn = this.FindAncestorOfType<Window>();
        if (wn is null) return;
        // The page document is built first from the title, the company name from GridSettings and
        // an empty scope line. It is then handed with the grid to PrintAsync.
        var doc = ElraTro.Desktop.App.Controls.GridPrinter.BuildPagedDocument(
            "Pending sales orders", GridSettings.GetCompanyName(),
            ""); // (the pending-orders view model has no scope line)
        await ElraTro.Desktop.App.Controls.GridPrinter.PrintAsync(wn, PendingSalesOrdersViewGrid1, "Pending sales orders", doc);
    }
    /// <summary>Save the grid (as shown) to a .csv file and open it in the default app (Excel).</summary>
    private async System.Threading.Tasks.Task ExportCsvAsync()
    {
        // Needs both the grid and the host window's StorageProvider for the save dialog; without
        // either, the export ends without doing anything.
        if (PendingSalesOrdersViewGrid1 is null) return;
        var window = this.FindAncestorOfType<Window>();
        var provider = window?.StorageProvider;
        if (provider is null) return;

        // Each character that is not a letter or digit becomes '-', so 'a b/c' would give 'a-b-c'.
        // This fixed name already fits and comes out unchanged.
        var safe = string.Concat("pending-sales-orders".Select(c => char.IsLetterOrDigit(c) ? c : '-'));
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export as CSV",
            SuggestedFileName = safe + ".csv",
            FileTypeChoices = new[] { new FilePickerFileType("CSV file") { Patterns = new[] { "*.csv" } } },
        });
        // Null when the user cancels the save dialog, which ends the export with nothing written.
        if (file is null) return;
        // Any exception from the write or from the open is caught and dropped, so the user sees no
        // message in either case.
        try
        {
            // Writes to the picked file's local path, using CSV text built from the grid as it
            // stands. The file is opened only after the write finishes, so a failed write never
            // launches anything.
            await WinFiles.WriteAllTextAsync(file.Path.LocalPath, ElraTro.Desktop.App.Controls.GridExport.ToCsv(PendingSalesOrdersViewGrid1));
            ElraTro.Desktop.App.Controls.GridExport.OpenWithDefaultApp(file.Path.LocalPath);
        }
        catch { }
    }
}
