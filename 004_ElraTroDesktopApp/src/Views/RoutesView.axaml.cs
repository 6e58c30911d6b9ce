/*
 * Builds the routes screen entirely in code: a header with load-sheet and refresh actions, an
 * error banner, two tabs and a status footer. Every binding is a path with no source, so it
 * resolves against whatever DataContext the control later receives. The first tab pairs a routes
 * grid with a customers pane for the selected route. It also holds an inline route editor and a
 * customer picker, shown or hidden by IsFormOpen and IsPickOpen. The second tab shows a per-route
 * summary filtered by a date range. Small stateless static helpers at the top are shared by the
 * Build methods, which the constructor drives top down through BuildContent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class RoutesView : UserControl
{
    /// <summary>
    /// The whole visual tree is built once here and assigned as Content, before any DataContext
    /// exists; the bindings inside it stay unresolved until one is set.
    /// </summary>
    public RoutesView()
    {
        Content = BuildContent();
    }

    /// <summary>
    /// The `as` cast turns a missing application, a missing key or a resource that is not a brush
    /// into null, so callers get an unset brush rather than an exception.
    /// </summary>
    private static IBrush? Resource(string key) =>
        Application.Current?.FindResource(key) as IBrush;

    /// <summary>
    /// Star widths share whatever space is left after fixed and auto columns in proportion to their
    /// values. For example, Star(2) beside Star(1) with 300 px left over gives 200 and 100.
    /// </summary>
    private static DataGridLength Star(double value) =>
        new DataGridLength(value, DataGridLengthUnitType.Star);

    private static TextBlock Caption(string text)
    {
        var caption = new TextBlock { Text = text };
        caption.Classes.Add("caption");
        return caption;
    }

    /// <summary>
    /// Stacks the caption 4 px above the input, so every labelled editor in the form has the same
    /// shape and can be placed in a grid cell as one unit.
    /// </summary>
    private static StackPanel Field(string caption, Control input) =>
        new StackPanel { Spacing = 4, Children = { Caption(caption), input } };

    /// <summary>
    /// The command is bound by property name on the DataContext rather than passed as an object, so
    /// the button works with any view model exposing that name. The class string picks the button's
    /// style.
    /// </summary>
    private static Button CommandButton(string cssClass, string text, string command)
    {
        var button = new Button { Content = text, [!Button.CommandProperty] = new Binding(command) };
        button.Classes.Add(cssClass);
        return button;
    }

    /// <summary>
    /// The optional format is applied as the binding's StringFormat. The numeric flag only adds the
    /// "num" style class to the column's cells, leaving their look to whatever style targets that
    /// class.
    /// </summary>
    private static DataGridTextColumn TextColumn(string header, string path, DataGridLength width,
        string? format = null, bool numeric = false)
    {
        var binding = new Binding(path);
        if (format != null)
            binding.StringFormat = format;
        var column = new DataGridTextColumn { Header = header, Binding = binding, Width = width };
        if (numeric)
            column.CellStyleClasses.Add("num");
        return column;
    }

    /// <summary>
    /// Wraps a grid or list in a white panel with a 1 px border using the "Line" brush. The corner
    /// radius is the caller's choice (8 for grids, 6 for the picker list).
    /// </summary>
    private static Border Card(Control child, double cornerRadius) => new Border
    {
        Background = Brushes.White,
        CornerRadius = new CornerRadius(cornerRadius),
        BorderBrush = Resource("Line"),
        BorderThickness = new Thickness(1),
        Child = child
    };

    private Control BuildContent()
    {
        // Rows are header, error banner, tabs and footer. Only the tabs row is star-sized, so it
        // takes all height the other three do not need.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };

        var header = BuildHeader();
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var errorText = new TextBlock
        {
            Foreground = Resource("DangerDeep"),
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("ErrorMessage")
        };
        // The banner is hidden whenever ErrorMessage is null or empty, and a hidden element takes
        // no space, so the Auto row collapses to zero height.
        var errorBanner = new Border
        {
            Background = Resource("DangerSoft"),
            BorderBrush = Resource("DangerLine"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8),
            [!Visual.IsVisibleProperty] = new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty },
            Child = errorText
        };
        Grid.SetRow(errorBanner, 1);
        root.Children.Add(errorBanner);

        // SelectedTab is bound to the tab index, which follows the order of the two Items.Add
        // calls: 0 is Routes & Customers and 1 is the summary. Reordering those calls changes what
        // each index means to the view model.
        var tabs = new TabControl
        {
            Padding = new Thickness(0),
            [!TabControl.SelectedIndexProperty] = new Binding("SelectedTab")
        };
        tabs.Items.Add(new TabItem { Header = "Routes & Customers", Content = BuildRoutesTab() });
        tabs.Items.Add(new TabItem { Header = "Route-wise Summary", Content = BuildSummaryTab() });
        Grid.SetRow(tabs, 2);
        root.Children.Add(tabs);

        var status = new TextBlock
        {
            Foreground = Resource("InkMuted"),
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("StatusMessage")
        };
        status.Classes.Add("caption");
        // The status text and an indeterminate progress bar sit side by side. The bar appears only
        // while IsLoading is true, so the footer keeps its height from the status line alone.
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                status,
                new ProgressBar
                {
                    IsIndeterminate = true,
                    Width = 120,
                    Height = 4,
                    [!Visual.IsVisibleProperty] = new Binding("IsLoading")
                }
            }
        };
        Grid.SetRow(footer, 3);
        root.Children.Add(footer);

        // The outer border supplies the page background and a 24 px padding on all sides of the
        // four-row grid.
        return new Border
        {
            Background = Resource("SurfaceSoft"),
            Padding = new Thickness(24),
            Child = root
        };
    }

    /// <summary>
    /// Static because it touches no instance state; its two buttons bind NewLoadSheetCommand and
    /// LoadCommand by name on the DataContext.
    /// </summary>
    private static Control BuildHeader()
    {
        var title = new TextBlock { Text = "Routes" };
        title.Classes.Add("h1");

        var subtitle = new TextBlock
        {
            Text = "Delivery / sales routes (beats). Put customers on a route here or on the ledger; a load sheet then picks a route's orders in one go",
            TextWrapping = TextWrapping.Wrap
        };
        subtitle.Classes.Add("subtitle");

        var newLoadSheet = CommandButton("secondary", "New Load Sheet", "NewLoadSheetCommand");
        ToolTip.SetTip(newLoadSheet, "Start a load sheet for the selected route");

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Top,
            Children = { newLoadSheet, CommandButton("secondary", "Refresh", "LoadCommand") }
        };
        Grid.SetColumn(actions, 1);

        // The title and subtitle take the star column and wrap inside it, while the actions panel
        // sits in the Auto column at the right edge, top-aligned so a wrapped subtitle does not
        // push the buttons down.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 12),
            Children =
            {
                new StackPanel { Spacing = 2, Children = { title, subtitle } },
                actions
            }
        };
    }

    private Control BuildRoutesTab()
    {
        // Rows are toolbar, route editor and the routes/customers split. The editor row is Auto,
        // so when the editor is hidden the split moves up to fill the space.
        var tab = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Margin = new Thickness(0, 8, 0, 0)
        };

        var deleteRoute = CommandButton("danger", "Delete", "DeleteRouteCommand");
        ToolTip.SetTip(deleteRoute, "Its customers go back to no route; load sheets made for it keep its name");

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 8),
            Children =
            {
                CommandButton("primary", "+ Add Route", "NewRouteCommand"),
                CommandButton("secondary", "Edit", "EditRouteCommand"),
                deleteRoute,
                new TextBox
                {
                    Watermark = "Search routes",
                    Width = 240,
                    [!TextBox.TextProperty] = new Binding("RouteSearch")
                }
            }
        };
        Grid.SetRow(toolbar, 0);
        tab.Children.Add(toolbar);

        var editor = BuildRouteEditor();
        Grid.SetRow(editor, 1);
        tab.Children.Add(editor);

        // The 12 px middle column is left empty as a gutter. The two panes share the rest 11 to
        // 10; for example, 1062 px wide leaves 1050, giving 550 and 500.
        var split = new Grid { ColumnDefinitions = new ColumnDefinitions("11*,12,10*") };
        Grid.SetRow(split, 2);

        // Three fixed columns use 110 + 90 + 80 = 280 px, and the Route, Areas and Salesman
        // columns split the rest 2:2:1. For example, at 780 px the 500 left over becomes 200, 200
        // and 100.
        var routesGrid = new ErpGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridId = "SalesRoutes",
            [!DataGrid.ItemsSourceProperty] = new Binding("Routes"),
            [!DataGrid.SelectedItemProperty] = new Binding("SelectedRoute"),
            Columns =
            {
                TextColumn("Route", "Display", Star(2)),
                TextColumn("Areas", "Area", Star(2)),
                TextColumn("Days", "VisitDays", new DataGridLength(110)),
                TextColumn("Salesman", "SalesmanName", Star(1)),
                TextColumn("Customers", "CustomerCount", new DataGridLength(90), numeric: true),
                TextColumn("Status", "StatusText", new DataGridLength(80))
            }
        };
        var routesCard = Card(routesGrid, 8);
        Grid.SetColumn(routesCard, 0);
        split.Children.Add(routesCard);

        var customersPane = BuildCustomersPane();
        Grid.SetColumn(customersPane, 2);
        split.Children.Add(customersPane);

        tab.Children.Add(split);
        return tab;
    }

    private Control BuildRouteEditor()
    {
        // The heading text comes from FormTitle, so the same panel serves both adding and editing
        // a route.
        var editorTitle = new TextBlock { [!TextBlock.TextProperty] = new Binding("FormTitle") };
        editorTitle.Classes.Add("h2");

        // MaxLength limits what can be typed to 100 characters here, 20 for the code, 200 for
        // areas and 500 for remarks. Longer values set from the view model are not trimmed by this
        // view.
        var nameField = Field("Route Name *", new TextBox
        {
            Watermark = "e.g. Route 3 - Market Road",
            MaxLength = 100,
            [!TextBox.TextProperty] = new Binding("FormName")
        });
        nameField.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(nameField, 0);

        var codeField = Field("Code", new TextBox
        {
            Watermark = "R3",
            MaxLength = 20,
            [!TextBox.TextProperty] = new Binding("FormCode")
        });
        codeField.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(codeField, 1);

        var areaField = Field("Areas Covered", new TextBox
        {
            Watermark = "e.g. Gandhi Nagar, Market Road, Bus Stand",
            MaxLength = 200,
            [!TextBox.TextProperty] = new Binding("FormArea")
        });
        Grid.SetColumn(areaField, 2);

        // Name, code and areas share the row 2:1:3; for example, 600 px gives 200, 100 and 300.
        // The 10 px right margins on the first two fields form the gaps.
        var firstRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,*,3*"),
            Children = { nameField, codeField, areaField }
        };

        // Each VisitDays item is drawn by CreateVisitDayItem inside a panel from
        // CreateVisitDaysPanel. The template ignores its arguments, so each item control takes its
        // data from the DataContext the ItemsControl gives it, and it only matches VisitDayChoice
        // items.
        var visitDays = Field("Visit Days", new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("VisitDays"),
            ItemsPanel = new FuncTemplate<Panel?>(CreateVisitDaysPanel),
            ItemTemplate = new FuncDataTemplate<VisitDayChoice>((_, _) => CreateVisitDayItem())
        });

        var salesmanField = Field("Salesman", new SearchComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!SearchComboBox.ItemsSourceProperty] = new Binding("SalesmanOptions"),
            [!SearchComboBox.SelectedItemProperty] = new Binding("FormSalesman")
        });
        salesmanField.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(salesmanField, 0);

        var vehicleField = Field("Usual Vehicle (fills a new load sheet)", new SearchComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!SearchComboBox.ItemsSourceProperty] = new Binding("VehicleOptions"),
            [!SearchComboBox.SelectedItemProperty] = new Binding("FormVehicle")
        });
        vehicleField.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(vehicleField, 1);

        // The "0" format shows the sort order as a whole number, and the spinner buttons are
        // hidden so the value is typed. The range is limited to 0 through 100000.
        var sortField = Field("Order in Lists", new NumericUpDown
        {
            Minimum = 0m,
            Maximum = 100000m,
            FormatString = "0",
            ShowButtonSpinner = false,
            [!NumericUpDown.ValueProperty] = new Binding("FormSortOrder")
        });
        sortField.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(sortField, 2);

        // Bottom alignment lines the checkbox up with the input boxes in the neighbouring fields
        // rather than with their captions.
        var activeBox = new CheckBox
        {
            Content = "Active",
            VerticalAlignment = VerticalAlignment.Bottom,
            [!CheckBox.IsCheckedProperty] = new Binding("FormIsActive")
        };
        Grid.SetColumn(activeBox, 3);

        // Salesman and vehicle split the free width equally, the sort order field is fixed at 140
        // px and the Active checkbox takes only what it needs.
        var secondRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,140,Auto"),
            Children = { salesmanField, vehicleField, sortField, activeBox }
        };

        var remarksField = Field("Remarks", new TextBox
        {
            MaxLength = 500,
            [!TextBox.TextProperty] = new Binding("FormRemarks")
        });

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children =
            {
                CommandButton("secondary", "Cancel", "CancelRouteCommand"),
                CommandButton("primary", "Save Route", "SaveRouteCommand")
            }
        };

        // The whole editor shows or hides with IsFormOpen. Its controls stay bound while hidden,
        // so their values remain whatever the view model holds.
        return new Border
        {
            Background = Resource("SurfaceSunken"),
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 8),
            [!Visual.IsVisibleProperty] = new Binding("IsFormOpen"),
            Child = new StackPanel
            {
                Spacing = 10,
                Children = { editorTitle, firstRow, visitDays, secondRow, remarksField, buttons }
            }
        };
    }

    private Control BuildCustomersPane()
    {
        // Rows are header, picker and customers grid. The picker row is Auto and collapses when
        // the picker is hidden, letting the grid take the freed height.
        var pane = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };

        // The header sits in the star column, so a long CustomersHeader is cut with an ellipsis
        // instead of pushing the Remove and Add buttons out of view.
        var routeTitle = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("CustomersHeader")
        };
        routeTitle.Classes.Add("h3");

        var removeCustomer = CommandButton("secondary", "Remove", "RemoveCustomerCommand");
        ToolTip.SetTip(removeCustomer, "Take the selected customer off this route");

        var addCustomers = CommandButton("primary", "+ Add Customers", "OpenPickCommand");
        // IsEnabled is bound on top of the command binding, so the button can be used only when
        // CanAddCustomers is true and the command also allows execution.
        addCustomers[!InputElement.IsEnabledProperty] = new Binding("CanAddCustomers");

        var paneActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { removeCustomer, addCustomers }
        };
        Grid.SetColumn(paneActions, 1);

        var paneHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 6),
            Children = { routeTitle, paneActions }
        };
        Grid.SetRow(paneHeader, 0);
        pane.Children.Add(paneHeader);

        var picker = BuildCustomerPicker();
        Grid.SetRow(picker, 1);
        pane.Children.Add(picker);

        // Read-only, so the Active checkbox column only displays each customer's IsActive value.
        // The selected row flows to SelectedCustomer, the item RemoveCustomerCommand is described
        // as acting on.
        var customersGrid = new ErpGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridId = "RouteCustomers",
            [!DataGrid.ItemsSourceProperty] = new Binding("Customers"),
            [!DataGrid.SelectedItemProperty] = new Binding("SelectedCustomer"),
            Columns =
            {
                TextColumn("Customer", "Name", Star(2)),
                TextColumn("Address", "Address", Star(2)),
                TextColumn("Phone", "PhoneNumber", new DataGridLength(120)),
                new DataGridCheckBoxColumn
                {
                    Header = "Active",
                    Binding = new Binding("IsActive"),
                    Width = new DataGridLength(70)
                }
            }
        };
        var customersCard = Card(customersGrid, 8);
        Grid.SetRow(customersCard, 2);
        pane.Children.Add(customersCard);

        return pane;
    }

    private Control BuildCustomerPicker()
    {
        var includeOthers = new CheckBox
        {
            Content = "Include customers on other routes",
            Margin = new Thickness(10, 0, 0, 0),
            [!CheckBox.IsCheckedProperty] = new Binding("PickShowAll")
        };
        Grid.SetColumn(includeOthers, 1);

        var tickAll = CommandButton("secondary", "Tick all shown", "PickAllShownCommand");
        tickAll.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(tickAll, 2);

        // The search box has no column set, so it defaults to column 0 and stretches over the star
        // column. The checkbox and the tick-all button take Auto columns 1 and 2.
        var search = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 6),
            Children =
            {
                new TextBox
                {
                    Watermark = "Search name, address or phone",
                    [!TextBox.TextProperty] = new Binding("PickSearch")
                },
                includeOthers,
                tickAll
            }
        };
        Grid.SetRow(search, 0);

        // The template ignores its arguments and builds a fresh item control per row through
        // CreatePickCustomerItem; it matches only PickCustomerRow items, and each control reads
        // its row from its DataContext.
        var list = new ListBox
        {
            Background = Brushes.Transparent,
            [!ItemsControl.ItemsSourceProperty] = new Binding("PickList"),
            ItemTemplate = new FuncDataTemplate<PickCustomerRow>((_, _) => CreatePickCustomerItem())
        };
        var listCard = Card(list, 6);
        Grid.SetRow(listCard, 1);

        // The count is formatted through "{0} ticked"; for example, a PickedCount of 3 shows "3
        // ticked". It sits left of the Cancel and Add buttons in the right-aligned row.
        var pickedCount = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("PickedCount") { StringFormat = "{0} ticked" }
        };
        pickedCount.Classes.Add("caption");

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                pickedCount,
                CommandButton("secondary", "Cancel", "ClosePickCommand"),
                CommandButton("primary", "Add to Route", "AddPickedCommand")
            }
        };
        Grid.SetRow(buttons, 2);

        // The list row is a fixed 260 px, so a long PickList scrolls inside the ListBox instead of
        // making the picker grow. The whole picker shows only while IsPickOpen is true.
        return new Border
        {
            Background = Resource("SurfaceSunken"),
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 8),
            [!Visual.IsVisibleProperty] = new Binding("IsPickOpen"),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,260,Auto"),
                Children = { search, listCard, buttons }
            }
        };
    }

    /// <summary>
    /// Static because it uses no instance state; the grid has no selection binding, so the summary
    /// is display-only.
    /// </summary>
    private static Control BuildSummaryTab()
    {
        var tab = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 8, 0, 0)
        };

        var fromLabel = Caption("From");
        fromLabel.VerticalAlignment = VerticalAlignment.Center;
        var toLabel = Caption("To");
        toLabel.VerticalAlignment = VerticalAlignment.Center;

        // Both labels are centred vertically to line up with the date pickers. The pickers'
        // SelectedDate holds a DateTime?, so SummaryFrom and SummaryTo pass through
        // DateConverters.DateOnlyToDateTime. Show runs LoadSummaryCommand.
        var filters = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 8),
            Children =
            {
                fromLabel,
                new CalendarDatePicker
                {
                    Width = 150,
                    [!CalendarDatePicker.SelectedDateProperty] = new Binding("SummaryFrom") { Converter = DateConverters.DateOnlyToDateTime }
                },
                toLabel,
                new CalendarDatePicker
                {
                    Width = 150,
                    [!CalendarDatePicker.SelectedDateProperty] = new Binding("SummaryTo") { Converter = DateConverters.DateOnlyToDateTime }
                },
                CommandButton("primary", "Show", "LoadSummaryCommand")
            }
        };
        Grid.SetRow(filters, 0);
        tab.Children.Add(filters);

        // Seven fixed columns use 95 + 75 + 130 + 80 + 140 + 150 + 95 = 765 px, and Route and
        // Salesman split the rest 2:1. For example, at 1065 px the 300 left over becomes 200 and
        // 100. The three money columns use N2 and the "num" class.
        var summaryGrid = new ErpGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridId = "RouteSummary",
            [!DataGrid.ItemsSourceProperty] = new Binding("Summary"),
            Columns =
            {
                TextColumn("Route", "RouteName", Star(2)),
                TextColumn("Salesman", "SalesmanName", Star(1)),
                TextColumn("Customers", "CustomersText", new DataGridLength(95)),
                TextColumn("Orders", "Orders", new DataGridLength(75)),
                TextColumn("Order Value", "OrderValue", new DataGridLength(130), "N2", true),
                TextColumn("Invoices", "Invoices", new DataGridLength(80)),
                TextColumn("Sales", "SalesValue", new DataGridLength(140), "N2", true),
                TextColumn("Receivable Today", "Receivable", new DataGridLength(150), "N2", true),
                TextColumn("Load Sheets", "LoadSheets", new DataGridLength(95))
            }
        };
        var summaryCard = Card(summaryGrid, 8);
        Grid.SetRow(summaryCard, 1);
        tab.Children.Add(summaryCard);

        // SummaryTotals is shown as one right-aligned semibold line under the grid, in the last
        // Auto row, so it stays visible below the star-sized grid.
        var totals = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            [!TextBlock.TextProperty] = new Binding("SummaryTotals")
        };
        Grid.SetRow(totals, 2);
        tab.Children.Add(totals);

        return tab;
    }
}
