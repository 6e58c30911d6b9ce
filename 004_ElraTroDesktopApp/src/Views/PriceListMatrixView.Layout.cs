/*
 * Builds the whole price-list screen in code rather than markup: a header with a back button, an
 * error banner, two tabs and a footer, stacked in a four-row grid whose third row takes the spare
 * height. InitializeComponent creates one NameScope and passes it to BuildMatrixTab and
 * BuildAssignmentsTab so each can register its named grid; only after that does it attach the
 * scope to the view and complete it. Every binding uses a bare path with no source, so values and
 * commands resolve against the view's DataContext at runtime. The static helpers at the end keep
 * style classes, binding setup and date format the same for each button, picker, date box and grid
 * column.
 */
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views;

public partial class PriceListMatrixView : UserControl
{
    /// <summary>
    /// Builds the tree once and sets it as Content. Both tab builders must run, registering their
    /// grids, before the scope is set and completed, because a completed NameScope refuses further
    /// registrations. SelectedTab is bound to the tab index, so index 0 is the matrix tab and 1 the
    /// assignments tab, in the order the items are added; reordering the tabs changes what the view
    /// model's values mean. The error banner hides itself whenever ErrorMessage is null or empty.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(24, 16, 24, 12)
        };
        Content = root;

        // Header
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid.SetRow(header, 0);
        var titles = new StackPanel { Spacing = 2 };
        titles.Children.Add(Styled(new TextBlock { Text = "Price List & Slabs Setup" }, "h1"));
        titles.Children.Add(Styled(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "B2B price slabs per item and which slab each customer buys at",
            HorizontalAlignment = HorizontalAlignment.Left
        }, "subtitle"));
        header.Children.Add(titles);
        var back = CommandButton("Back (Esc)", "ghost", "CloseCommand");
        Grid.SetColumn(back, 1);
        back.VerticalAlignment = VerticalAlignment.Top;
        header.Children.Add(back);
        root.Children.Add(header);

        // Error banner
        var errorBox = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid.SetRow(errorBox, 1);
        BindResource(errorBox, Border.BackgroundProperty, "DangerSoft");
        errorBox.Bind(Visual.IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        var errorText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        BindResource(errorText, TextBlock.ForegroundProperty, "Danger");
        errorBox.Child = errorText;
        root.Children.Add(errorBox);

        // Tabs
        var tabs = new TabControl();
        Grid.SetRow(tabs, 2);
        tabs.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedTab"));
        tabs.Items.Add(new TabItem { Header = "Price Slabs Matrix", Content = BuildMatrixTab(nameScope) });
        tabs.Items.Add(new TabItem { Header = "Customer Slab Assignments", Content = BuildAssignmentsTab(nameScope) });
        root.Children.Add(tabs);

        // Footer
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Thickness(0, 8, 0, 0)
        };
        Grid.SetRow(footer, 3);
        var status = Styled(new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        }, "caption");
        status.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        footer.Children.Add(status);
        var busy = new ProgressBar
        {
            IsIndeterminate = true,
            Width = 80,
            VerticalAlignment = VerticalAlignment.Center
        };
        busy.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
        footer.Children.Add(busy);
        root.Children.Add(footer);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Lays out four rows: the price list bar, the slab bar, the filter bar, and the grid in the
    /// only star row. The grid therefore absorbs whatever height the three wrap panels leave, and a
    /// wrap panel that breaks onto a second line shrinks the grid.
    /// </summary>
    private Grid BuildMatrixTab(NameScope nameScope)
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
            Margin = new Thickness(0, 10, 0, 0)
        };

        // Created before the toolbars because the columns button in the filter bar needs it as its
        // target, but added to the layout last. FrozenColumnCount of 2 keeps the first two columns
        // fixed while the rest scroll sideways.
        var matrixGrid = new ErpGrid
        {
            Name = "MatrixGrid",
            AutoGenerateColumns = false,
            CanUserSortColumns = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            FrozenColumnCount = 2
        };
        Grid.SetRow(matrixGrid, 3);
        // The registered key matches Name, so a lookup of "MatrixGrid" through the view's scope
        // returns this instance once the scope is completed in InitializeComponent.
        nameScope.Register("MatrixGrid", matrixGrid);

        // Price list header
        var listBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        Grid.SetRow(listBar, 0);
        listBar.Children.Add(FilterLabel("Price list"));
        var priceListPicker = Picker("PriceLists", "SelectedPriceList");
        priceListPicker.Width = 260;
        // Margins run left, top, right, bottom. A right gap of 14 separates field groups, while
        // FilterLabel leaves only 6 between a label and its field.
        priceListPicker.Margin = new Thickness(0, 0, 14, 0);
        listBar.Children.Add(priceListPicker);
        listBar.Children.Add(FilterLabel("Name"));
        var nameBox = new TextBox { Width = 220, Margin = new Thickness(0, 0, 14, 0) };
        nameBox.Bind(TextBox.TextProperty, new Binding("ListName"));
        listBar.Children.Add(nameBox);
        listBar.Children.Add(FilterLabel("Valid from"));
        // Both dates use the shared dd-MMM-yyyy display format from DatePicker; validity start and
        // end are separate bindings, StartDate and EndDate.
        var validFrom = DatePicker("StartDate");
        validFrom.Width = 135;
        validFrom.Margin = new Thickness(0, 0, 8, 0);
        listBar.Children.Add(validFrom);
        listBar.Children.Add(FilterLabel("until"));
        var validTo = DatePicker("EndDate");
        validTo.Width = 135;
        validTo.Margin = new Thickness(0, 0, 8, 0);
        listBar.Children.Add(validTo);
        var pill = Styled(new Border
        {
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 14, 0)
        }, "pill");
        var pillText = new TextBlock { FontSize = 11 };
        // The pill shows whatever text MatrixStatus holds and has no visibility binding, so an
        // empty value still leaves the padded border on screen.
        pillText.Bind(TextBlock.TextProperty, new Binding("MatrixStatus"));
        pill.Child = pillText;
        listBar.Children.Add(pill);
        var importMatrix = CommandButton("Import Excel", "secondary", "ImportMatrixCommand");
        // The "!" prefix in the path negates IsLoading, so import is enabled only while no load is
        // running. The export button next to it carries no such binding.
        importMatrix.Bind(InputElement.IsEnabledProperty, new Binding("!IsLoading"));
        importMatrix.Margin = new Thickness(0, 0, 6, 0);
        // The tooltip spells out the sheet layout the import expects: an item column, then one
        // column per slab, where an unknown slab column creates a slab.
        ToolTip.SetTip(importMatrix, "Item Name or Product SKU / Part No, then one column per slab (e.g. \"Wholesale Rate (₹)\"). A new slab column adds the slab.");
        listBar.Children.Add(importMatrix);
        var exportMatrix = CommandButton("Export Excel", "secondary", "ExportMatrixCommand");
        exportMatrix.Margin = new Thickness(0, 0, 10, 0);
        listBar.Children.Add(exportMatrix);
        var saveMatrix = CommandButton("Save Matrix", "primary", "SaveMatrixCommand");
        saveMatrix.Bind(InputElement.IsEnabledProperty, new Binding("!IsLoading"));
        listBar.Children.Add(saveMatrix);
        var unsaved = new TextBlock
        {
            Text = "● unsaved changes",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        BindResource(unsaved, TextBlock.ForegroundProperty, "Warning");
        // The warning text appears only while IsDirty is true. Its colour comes from the live
        // "Warning" resource.
        unsaved.Bind(Visual.IsVisibleProperty, new Binding("IsDirty"));
        listBar.Children.Add(unsaved);
        grid.Children.Add(listBar);

        // Slab editing
        var slabBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        Grid.SetRow(slabBar, 1);
        var newSlab = new TextBox
        {
            Watermark = "New slab name",
            Width = 150,
            Margin = new Thickness(0, 0, 6, 0)
        };
        // NewSlabName feeds AddSlabCommand, while RenameSlabTo below works with whichever slab
        // SelectedSlab holds.
        newSlab.Bind(TextBox.TextProperty, new Binding("NewSlabName"));
        slabBar.Children.Add(newSlab);
        var addSlab = CommandButton("+ Add Slab", "secondary", "AddSlabCommand");
        addSlab.Margin = new Thickness(0, 0, 16, 0);
        slabBar.Children.Add(addSlab);
        slabBar.Children.Add(FilterLabel("Slab"));
        var slabPicker = Picker("Slabs", "SelectedSlab");
        slabPicker.Width = 150;
        slabPicker.Margin = new Thickness(0, 0, 6, 0);
        slabBar.Children.Add(slabPicker);
        var renameTo = new TextBox
        {
            Watermark = "Rename to",
            Width = 130,
            Margin = new Thickness(0, 0, 6, 0)
        };
        renameTo.Bind(TextBox.TextProperty, new Binding("RenameSlabTo"));
        slabBar.Children.Add(renameTo);
        var rename = CommandButton("Rename", "ghost", "RenameSlabCommand");
        rename.Margin = new Thickness(0, 0, 6, 0);
        slabBar.Children.Add(rename);
        var removeSlab = CommandButton("Remove", "ghost", "RemoveSlabCommand");
        removeSlab.Margin = new Thickness(0, 0, 16, 0);
        // Binding Foreground to the "Danger" resource overrides the colour that the ghost class
        // would give, marking this as the destructive slab action.
        BindResource(removeSlab, TemplatedControl.ForegroundProperty, "Danger");
        slabBar.Children.Add(removeSlab);
        slabBar.Children.Add(FilterLabel("Set to base rate"));
        // The value is limited to -100 to 500 in steps of 1. The three-part format handles
        // positive, negative and zero separately, showing up to two decimals: 12.5 shows as
        // "+12.5", -7 as "-7", and 0 as plain "0".
        var percent = new NumericUpDown
        {
            Minimum = -100m,
            Maximum = 500m,
            Increment = 1m,
            FormatString = "+0.##;-0.##;0",
            Width = 110,
            Margin = new Thickness(0, 0, 4, 0)
        };
        percent.Bind(NumericUpDown.ValueProperty, new Binding("AdjustPercent"));
        slabBar.Children.Add(percent);
        slabBar.Children.Add(new TextBlock
        {
            Text = "%",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        // Applies AdjustPercent through ApplyPercentCommand; the button itself has no IsLoading
        // guard.
        slabBar.Children.Add(CommandButton("Apply to shown items", "ghost", "ApplyPercentCommand"));
        grid.Children.Add(slabBar);

        // Filters
        var filterBar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        Grid.SetRow(filterBar, 2);
        var search = new TextBox
        {
            Watermark = "Search item, code or group...",
            Width = 240,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // SearchText and the group, favourite and import filters below are plain bindings; any
        // filtering happens wherever those properties are consumed.
        search.Bind(TextBox.TextProperty, new Binding("SearchText"));
        filterBar.Children.Add(search);
        filterBar.Children.Add(FilterLabel("Group"));
        var groupPicker = Picker("ItemGroups", "GroupFilter");
        groupPicker.Width = 220;
        groupPicker.Margin = new Thickness(0, 0, 10, 0);
        filterBar.Children.Add(groupPicker);
        var favourites = new CheckBox
        {
            Content = "★ Favourite items only",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        favourites.Bind(ToggleButton.IsCheckedProperty, new Binding("FavoritesOnly"));
        // The tooltip ties this filter to the favourite flag set on the Stock Items screen.
        ToolTip.SetTip(favourites, "Items marked as POS favourites on the Stock Items screen");
        filterBar.Children.Add(favourites);
        var changedOnly = new CheckBox
        {
            Content = "Only items changed by the import",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        changedOnly.Bind(ToggleButton.IsCheckedProperty, new Binding("UpdatedOnly"));
        // Visibility follows HasImportedItems, so the "changed by the import" filter is offered
        // only once such items exist.
        changedOnly.Bind(Visual.IsVisibleProperty, new Binding("HasImportedItems"));
        filterBar.Children.Add(changedOnly);
        var matrixColumns = new GridColumnsButton();
        // The target is set as a property value rather than a binding, so the button is tied to
        // this grid instance from construction onward.
        matrixColumns.SetValue(GridColumnsButton.TargetProperty, matrixGrid);
        filterBar.Children.Add(matrixColumns);
        grid.Children.Add(filterBar);

        // Added last, but its row was already set to 3, so child order does not change where it
        // appears.
        grid.Children.Add(matrixGrid);
        return grid;
    }

    /// <summary>
    /// Splits the tab into three columns: the list panel takes the remaining width, a fixed
    /// 16-pixel gap follows, and the editor form has a fixed 360 pixels.
    /// </summary>
    private Grid BuildAssignmentsTab(NameScope nameScope)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,360"),
            Margin = new Thickness(0, 10, 0, 0)
        };

        // Read-only, so edits go through the form on the right rather than through the cells.
        var assignGrid = new ErpGrid
        {
            Name = "AssignGrid",
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridId = "PriceListAssignments"
        };
        nameScope.Register("AssignGrid", assignGrid);
        assignGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("Assignments"));
        // Selecting a row pushes that item into SelectedAssignment, which is how the view model
        // learns which assignment is picked.
        assignGrid.Bind(DataGrid.SelectedItemProperty, new Binding("SelectedAssignment"));
        // Fixed columns take 140+110+105+105+90 = 550 pixels. The rest is split 2:1 between
        // Customer and Price List, so 900 spare pixels give 600 and 300.
        assignGrid.Columns.Add(TextColumn("Customer", "Customer", new DataGridLength(2, DataGridLengthUnitType.Star)));
        assignGrid.Columns.Add(TextColumn("GSTIN", "Gstin", new DataGridLength(140)));
        assignGrid.Columns.Add(TextColumn("Price List", "PriceList", new DataGridLength(1, DataGridLengthUnitType.Star)));
        assignGrid.Columns.Add(TextColumn("Slab", "Slab", new DataGridLength(110)));
        assignGrid.Columns.Add(TextColumn("From", "FromText", new DataGridLength(105)));
        assignGrid.Columns.Add(TextColumn("To", "ToText", new DataGridLength(105)));
        assignGrid.Columns.Add(TextColumn("Status", "Status", new DataGridLength(90)));

        // In this DockPanel the toolbar docks top, the preview docks bottom, and the last child
        // added fills what is left. The assignments grid must stay the last child, or the preview
        // would become the fill element.
        var listPanel = new DockPanel();
        Grid.SetColumn(listPanel, 0);

        // Toolbar
        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(toolbar, Dock.Top);
        var search = new TextBox
        {
            Watermark = "Search customer, GSTIN or slab...",
            Width = 260
        };
        search.Bind(TextBox.TextProperty, new Binding("AssignmentSearch"));
        toolbar.Children.Add(search);
        toolbar.Children.Add(CommandButton("Reload", "secondary", "LoadAssignmentsCommand"));
        var importAssign = CommandButton("Import Excel", "secondary", "ImportAssignmentsCommand");
        // The tooltip lists the expected sheet columns. It also says rows go into the price list
        // picked in the editor, which is bound to AssignPriceList.
        ToolTip.SetTip(importAssign, "Customer / Party Name (or GSTIN), Assigned Slab, Start Date, End Date - into the price list picked on the right");
        toolbar.Children.Add(importAssign);
        toolbar.Children.Add(CommandButton("Export / Template", "secondary", "ExportAssignmentsCommand"));
        var assignColumns = new GridColumnsButton();
        assignColumns.SetValue(GridColumnsButton.TargetProperty, assignGrid);
        toolbar.Children.Add(assignColumns);
        listPanel.Children.Add(toolbar);

        // Import preview
        var preview = new Border
        {
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 8, 0, 0),
            MaxHeight = 360
        };
        // Docked at the bottom and shown only while IsAssignImportOpen is true. MaxHeight of 360
        // keeps a long preview from squeezing the assignments grid out of view.
        DockPanel.SetDock(preview, Dock.Bottom);
        preview.Bind(Visual.IsVisibleProperty, new Binding("IsAssignImportOpen"));
        BindResource(preview, Border.BackgroundProperty, "Surface");
        BindResource(preview, Border.BorderBrushProperty, "BrandBlueLine");
        // Rows are the header, then the import lines grid taking the middle star space, then the
        // Cancel and Apply buttons pinned at the bottom.
        var previewGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        var previewHeader = new StackPanel { Spacing = 2 };
        previewHeader.Children.Add(Styled(new TextBlock { Text = "Check the import" }, "h2"));
        var summary = Styled(new TextBlock { TextWrapping = TextWrapping.Wrap }, "caption");
        summary.Bind(TextBlock.TextProperty, new Binding("AssignImportSummary"));
        previewHeader.Children.Add(summary);
        previewGrid.Children.Add(previewHeader);
        var importGrid = new ErpGrid
        {
            GridId = "PriceListAssignImport",
            AutoGenerateColumns = false,
            IsReadOnly = true,
            Margin = new Thickness(0, 8, 0, 8)
        };
        Grid.SetRow(importGrid, 1);
        importGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("AssignImportLines"));
        // Fixed columns take 55+100+100+100 = 355 pixels; the stars 1, 1 and 1.3 then share the
        // rest. With 330 pixels spare, that gives 100, 100 and 130.
        importGrid.Columns.Add(TextColumn("Row", "SheetRow", new DataGridLength(55)));
        importGrid.Columns.Add(TextColumn("Customer (sheet)", "CustomerText", new DataGridLength(1, DataGridLengthUnitType.Star)));
        importGrid.Columns.Add(TextColumn("Matched", "CustomerName", new DataGridLength(1, DataGridLengthUnitType.Star)));
        importGrid.Columns.Add(TextColumn("Slab", "Slab", new DataGridLength(100)));
        importGrid.Columns.Add(TextColumn("From", "FromText", new DataGridLength(100)));
        importGrid.Columns.Add(TextColumn("To", "ToText", new DataGridLength(100)));
        importGrid.Columns.Add(TextColumn("Status", "Status", new DataGridLength(1.3, DataGridLengthUnitType.Star)));
        previewGrid.Children.Add(importGrid);
        var previewButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        Grid.SetRow(previewButtons, 2);
        previewButtons.Children.Add(CommandButton("Cancel", "secondary", "CancelAssignImportCommand"));
        // Cancel and Apply only invoke the bound commands. Which rows count as ready is decided by
        // ApplyAssignImportCommand, not by this layout.
        previewButtons.Children.Add(CommandButton("Apply ready rows", "primary", "ApplyAssignImportCommand"));
        previewGrid.Children.Add(previewButtons);
        preview.Child = previewGrid;
        listPanel.Children.Add(preview);

        // Must be the final child so the DockPanel's last-child fill gives it all space between
        // the toolbar and the preview.
        listPanel.Children.Add(assignGrid);
        grid.Children.Add(listPanel);

        // Editor
        var editor = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14)
        };
        Grid.SetColumn(editor, 2);
        BindResource(editor, Border.BackgroundProperty, "Surface");
        BindResource(editor, Border.BorderBrushProperty, "Line");
        // Scrolls vertically only when the form is taller than the panel, so the fixed-width
        // editor stays usable on short windows.
        var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var form = new StackPanel { Spacing = 10 };
        form.Children.Add(new TextBlock
        {
            Text = "Assign a customer to a slab",
            FontWeight = FontWeight.SemiBold
        });

        var customerField = new StackPanel { Spacing = 4 };
        customerField.Children.Add(Styled(new TextBlock { Text = "Customer (Sundry Debtor)" }, "caption"));
        // Filters Customers by substring anywhere in each item's Name, which is also the text
        // shown for a chosen item. The picked object goes to AssignCustomer.
        var customer = new AutoCompleteBox
        {
            FilterMode = AutoCompleteFilterMode.Contains,
            ValueMemberBinding = new Binding("Name"),
            Watermark = "Type to search..."
        };
        customer.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("Customers"));
        customer.Bind(AutoCompleteBox.SelectedItemProperty, new Binding("AssignCustomer"));
        customerField.Children.Add(customer);
        form.Children.Add(customerField);

        var priceListField = new StackPanel { Spacing = 4 };
        priceListField.Children.Add(Styled(new TextBlock { Text = "Price list" }, "caption"));
        // Reuses the PriceLists collection from the matrix tab, but with its own selection,
        // AssignPriceList, so the two tabs can point at different lists.
        var priceList = Picker("PriceLists", "AssignPriceList");
        priceList.HorizontalAlignment = HorizontalAlignment.Stretch;
        priceListField.Children.Add(priceList);
        form.Children.Add(priceListField);

        var slabField = new StackPanel { Spacing = 4 };
        slabField.Children.Add(Styled(new TextBlock { Text = "Slab" }, "caption"));
        // A plain ComboBox rather than the searchable Picker, fed from AssignSlabs. The available
        // slabs therefore come from that property, not from the matrix tab's Slabs.
        var slab = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        slab.Bind(ItemsControl.ItemsSourceProperty, new Binding("AssignSlabs"));
        slab.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("AssignSlab"));
        slabField.Children.Add(slab);
        form.Children.Add(slabField);

        var fromField = new StackPanel { Spacing = 4 };
        fromField.Children.Add(Styled(new TextBlock { Text = "Applicable from" }, "caption"));
        var from = DatePicker("AssignFrom");
        from.HorizontalAlignment = HorizontalAlignment.Stretch;
        fromField.Children.Add(from);
        form.Children.Add(fromField);

        var toField = new StackPanel { Spacing = 4 };
        // The label tells users a cleared date means open-ended; this view binds the nullable
        // SelectedDate and leaves that meaning to the view model.
        toField.Children.Add(Styled(new TextBlock { Text = "Applicable to (blank = open-ended)" }, "caption"));
        var to = DatePicker("AssignTo");
        to.HorizontalAlignment = HorizontalAlignment.Stretch;
        toField.Children.Add(to);
        form.Children.Add(toField);

        var active = new CheckBox { Content = "Active" };
        active.Bind(ToggleButton.IsCheckedProperty, new Binding("AssignActive"));
        form.Children.Add(active);

        // A WrapPanel lets the three buttons fall onto a second line in the 360-pixel column; the
        // bottom margin of 6 keeps wrapped rows apart.
        var actions = new WrapPanel();
        var save = CommandButton("Save Assignment", "primary", "SaveAssignmentCommand");
        save.Margin = new Thickness(0, 0, 8, 6);
        actions.Children.Add(save);
        var newAssignment = CommandButton("New", "secondary", "NewAssignmentCommand");
        newAssignment.Margin = new Thickness(0, 0, 8, 6);
        actions.Children.Add(newAssignment);
        var remove = CommandButton("Remove", "danger", "DeleteAssignmentCommand");
        remove.Margin = new Thickness(0, 0, 8, 6);
        actions.Children.Add(remove);
        form.Children.Add(actions);

        scroller.Content = form;
        editor.Child = scroller;
        grid.Children.Add(editor);
        return grid;
    }

    /// <summary>
    /// Binds to a resource observable rather than reading the resource once, so a brush looked up
    /// by key updates when the resource changes, for example on a theme switch.
    /// </summary>
    private void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        target.Bind(property, this.GetResourceObservable(key));
    }

    /// <summary>
    /// Adds one style class and returns the same element with its own type, so it can wrap an
    /// object initializer inline.
    /// </summary>
    private static T Styled<T>(T element, string cssClass) where T : StyledElement
    {
        element.Classes.Add(cssClass);
        return element;
    }

    /// <summary>
    /// All filter labels share the "label" class, vertical centring and a 6-pixel right gap before
    /// the field they describe.
    /// </summary>
    private static TextBlock FilterLabel(string text)
    {
        return Styled(new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        }, "label");
    }

    /// <summary>
    /// Binds Command by path against the DataContext. The style class sets the button variant, such
    /// as primary, secondary, ghost or danger.
    /// </summary>
    private static Button CommandButton(string content, string cssClass, string commandPath)
    {
        var button = Styled(new Button { Content = content }, cssClass);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// Binds both the items and the selected item by path, so the view model sees a selection as
    /// soon as the user makes one.
    /// </summary>
    private static SearchComboBox Picker(string itemsPath, string selectedPath)
    {
        var picker = new SearchComboBox();
        picker.Bind(SearchComboBox.ItemsSourceProperty, new Binding(itemsPath));
        picker.Bind(SearchComboBox.SelectedItemProperty, new Binding(selectedPath));
        return picker;
    }

    /// <summary>
    /// Every date box uses the custom format dd-MMM-yyyy: a two-digit day, the culture's
    /// abbreviated month name and a four-digit year, joined by hyphens.
    /// </summary>
    private static CalendarDatePicker DatePicker(string selectedPath)
    {
        var picker = new CalendarDatePicker
        {
            SelectedDateFormat = CalendarDatePickerFormat.Custom,
            CustomDateFormatString = "dd-MMM-yyyy"
        };
        picker.Bind(CalendarDatePicker.SelectedDateProperty, new Binding(selectedPath));
        return picker;
    }

    /// <summary>
    /// Builds a text column bound to a property of each row item. Width may be a fixed pixel count
    /// or a star share, as in the grids above.
    /// </summary>
    private static DataGridTextColumn TextColumn(string header, string path, DataGridLength width)
    {
        return new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path),
            Width = width
        };
    }
}
