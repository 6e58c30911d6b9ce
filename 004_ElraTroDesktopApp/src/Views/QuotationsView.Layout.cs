/*
 * Builds the quotations screen entirely in code and binds every control by property path to a
 * QuotationsViewModel. The constructor calls InitializeComponent, which stacks a header, banners,
 * the quotation list, the editor and a status bar into one root grid. Each Build method sets the
 * grid row or column on the control it returns, so the order of adding children does not decide
 * placement. View model flags drive what shows: IsEditorOpen swaps the list and the editor,
 * IsDefaultsOpen shows the defaults panel, IsLocked disables saving and hides item adding, and a
 * non-empty ErrorMessage shows the error banner. Small static helpers build captions, fields,
 * buttons, date pickers and columns, so the builders stay short; binding paths are plain strings
 * and are not checked at compile time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class QuotationsView : UserControl
{
    /// <summary>
    /// Passing null leaves DataContext unset here, so the view takes whatever DataContext its
    /// parent supplies.
    /// </summary>
    public QuotationsView() : this(null) { }
    public QuotationsView(QuotationsViewModel? vm)
    {
        // The controls and their path bindings are created first; they resolve once a DataContext
        // arrives, whether it is assigned on the next line or inherited.
        InitializeComponent();
        if (vm is not null) DataContext = vm;
    }

    /// <summary>
    /// Double-tapping the list opens whatever quotation is selected at that moment. The task from
    /// OpenQuotationAsync is discarded, so the handler returns without awaiting it. If DataContext
    /// is not a QuotationsViewModel, nothing happens.
    /// </summary>
    private void OnListDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is QuotationsViewModel vm) _ = vm.OpenQuotationAsync(vm.SelectedQuotation);
    }

    /// <summary>
    /// The layout is built in code. The list and the editor both sit in row 2 and take turns by
    /// binding IsVisible to IsEditorOpen and !IsEditorOpen, so exactly one of them shows. Row 0 holds the
    /// header, row 1 the banners and row 3 the status bar.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
        Content = new Border { Background = Resource("SurfaceSoft"), Padding = new Thickness(20), Child = root };

        root.Children.Add(BuildHeader());
        root.Children.Add(BuildBanners());
        root.Children.Add(BuildList());
        root.Children.Add(BuildEditor());
        root.Children.Add(BuildStatusBar());
    }

    private Grid BuildHeader()
    {
        // The title column takes the free width and the action buttons keep their natural width at
        // the right.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 10) };

        var titles = new StackPanel { Spacing = 2 };
        titles.Children.Add(Text("Quotation / Proforma", "h1"));
        var subtitle = Text("Price from your DP plus margin, print or save as PDF, and convert to a Sales invoice when the customer confirms", "subtitle");
        // Wrapping keeps the long subtitle inside the star column instead of pushing the buttons
        // out of view.
        subtitle.TextWrapping = TextWrapping.Wrap;
        titles.Children.Add(subtitle);
        header.Children.Add(titles);

        // The "!IsEditorOpen" path negates the flag, so Defaults and New Quotation are hidden
        // while the editor is open, which has its own buttons.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Top,
            [!Visual.IsVisibleProperty] = new Binding("!IsEditorOpen"),
        };
        Grid.SetColumn(actions, 1);
        actions.Children.Add(CommandButton("secondary", "Defaults", "OpenDefaultsCommand"));
        actions.Children.Add(CommandButton("primary", "+ New Quotation", "NewQuotationCommand"));
        header.Children.Add(actions);

        return header;
    }

    private StackPanel BuildBanners()
    {
        // Row 1 can hold the error banner and the defaults panel at the same time; each is shown
        // or hidden on its own.
        var banners = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        Grid.SetRow(banners, 1);

        // StringConverters.IsNotNullOrEmpty hides the banner for both a null and an empty
        // ErrorMessage.
        var error = new Border
        {
            Background = Resource("DangerSoft"),
            BorderBrush = Resource("DangerLine"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            [!Visual.IsVisibleProperty] = new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty },
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                Foreground = Resource("DangerDeep"),
                TextWrapping = TextWrapping.Wrap,
            },
        };
        banners.Children.Add(error);

        var defaultsPanel = new StackPanel { Spacing = 8 };
        defaultsPanel.Children.Add(Text("Defaults for new quotations (this company)", "label"));

        // Auto sizes the first column to the 120-wide number box, and Subject and Greeting split
        // the rest equally. The last Field passes false so the greeting gets no right margin at
        // the grid edge.
        var defaultsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,*") };
        // The box keeps validity between 1 and 365 days, and the "0" format shows it with no
        // decimals.
        defaultsGrid.Children.Add(Field("Valid for (days)", new NumericUpDown
        {
            [!NumericUpDown.ValueProperty] = new Binding("DefaultValidityDays"),
            Minimum = 1,
            Maximum = 365,
            Width = 120,
            FormatString = "0",
        }, 0, true));
        defaultsGrid.Children.Add(Field("Subject", new TextBox { [!TextBox.TextProperty] = new Binding("DefaultSubject") }, 1, true));
        defaultsGrid.Children.Add(Field("Greeting", new TextBox { [!TextBox.TextProperty] = new Binding("DefaultGreeting") }, 2, false));
        defaultsPanel.Children.Add(defaultsGrid);

        var defaultsButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        defaultsButtons.Children.Add(CommandButton("secondary", "Cancel", "CloseDefaultsCommand"));
        defaultsButtons.Children.Add(CommandButton("primary", "Save Defaults", "SaveDefaultsCommand"));
        defaultsPanel.Children.Add(defaultsButtons);

        // The defaults panel is shown only while IsDefaultsOpen is true; Cancel and Save Defaults
        // go to the view model's commands.
        banners.Children.Add(new Border
        {
            Background = Resource("WarningSoft"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10),
            [!Visual.IsVisibleProperty] = new Binding("IsDefaultsOpen"),
            Child = defaultsPanel,
        });

        return banners;
    }

    private Grid BuildList()
    {
        // Two rows: the filter bar at its natural height and the data grid filling the rest.
        // Hidden while the editor is open.
        var list = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            [!Visual.IsVisibleProperty] = new Binding("!IsEditorOpen"),
        };
        Grid.SetRow(list, 2);

        var filter = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        filter.Children.Add(new TextBlock { Text = "From", VerticalAlignment = VerticalAlignment.Center });
        // Both pickers are 140 wide; Show runs LoadCommand, and reading ListFrom and ListTo is
        // left to the view model.
        filter.Children.Add(DatePicker("ListFrom", 140));
        filter.Children.Add(new TextBlock { Text = "To", VerticalAlignment = VerticalAlignment.Center });
        filter.Children.Add(DatePicker("ListTo", 140));
        filter.Children.Add(CommandButton("secondary", "Show", "LoadCommand"));
        var open = CommandButton("secondary", "Open", "OpenQuotationCommand");
        // With a null parameter, Open and Convert get no item from the button, so the quotation
        // they act on must come from view model state such as SelectedQuotation bound below.
        open.CommandParameter = null;
        // The 20-unit left margin separates the Open and Convert group from the date filter.
        open.Margin = new Thickness(20, 0, 0, 0);
        filter.Children.Add(open);
        var convert = CommandButton("primary", "Convert to Sales Invoice", "ConvertToInvoiceCommand");
        convert.CommandParameter = null;
        filter.Children.Add(convert);
        list.Children.Add(filter);

        // Columns are declared by hand and the grid is read-only; its selection is bound to
        // SelectedQuotation, which the double-tap handler also reads.
        var grid = new ErpGrid
        {
            [!DataGrid.ItemsSourceProperty] = new Binding("Quotations"),
            [!DataGrid.SelectedItemProperty] = new Binding("SelectedQuotation"),
            AutoGenerateColumns = false,
            IsReadOnly = true,
            GridId = "Quotations",
        };
        grid.DoubleTapped += OnListDoubleTapped;
        grid.Columns.Add(new DataGridTextColumn { Header = "No.", Binding = new Binding("VoucherNumber"), Width = new DataGridLength(130) });
        // Dates show as two-digit day, abbreviated month name and four-digit year, the same
        // pattern the date pickers use.
        grid.Columns.Add(new DataGridTextColumn { Header = "Date", Binding = new Binding("VoucherDate") { StringFormat = "{0:dd-MMM-yyyy}" }, Width = new DataGridLength(110) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Type", Binding = new Binding("DocumentTitle"), Width = new DataGridLength(130) });
        // The customer column is star-sized, so it alone grows with the window; the other columns
        // stay fixed.
        grid.Columns.Add(new DataGridTextColumn { Header = "Customer", Binding = new Binding("PartyName"), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        grid.Columns.Add(NumberColumn("Items", new Binding("ItemCount"), 70));
        // N2 gives two decimals with group separators; in an English culture 1234.5 shows as
        // 1,234.50.
        grid.Columns.Add(NumberColumn("Amount (₹)", new Binding("TotalAmount") { StringFormat = "{0:N2}" }, 130));
        grid.Columns.Add(NumberColumn("Markup %", new Binding("MarkupPercent") { StringFormat = "{0:N2}" }, 90));
        grid.Columns.Add(new DataGridTextColumn { Header = "Valid Until", Binding = new Binding("ValidUntil") { StringFormat = "{0:dd-MMM-yyyy}" }, Width = new DataGridLength(110) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new Binding("Status"), Width = new DataGridLength(100) });

        var frame = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            BorderBrush = Resource("Line"),
            BorderThickness = new Thickness(1),
            Child = grid,
        };
        Grid.SetRow(frame, 1);
        list.Children.Add(frame);

        return list;
    }

    private ScrollViewer BuildEditor()
    {
        // The right margin of 8 keeps the fields clear of the vertical scroll bar.
        var editor = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 8, 0) };
        // The scroller shares row 2 with the list and shows only while IsEditorOpen is true.
        var scroller = new ScrollViewer
        {
            [!Visual.IsVisibleProperty] = new Binding("IsEditorOpen"),
            Content = editor,
        };
        Grid.SetRow(scroller, 2);

        // Title and actions
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var editorTitle = new TextBlock { [!TextBlock.TextProperty] = new Binding("EditorTitle"), VerticalAlignment = VerticalAlignment.Center };
        editorTitle.Classes.Add("h2");
        top.Children.Add(editorTitle);
        var topButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(topButtons, 1);
        topButtons.Children.Add(CommandButton("secondary", "← Back to list", "CloseEditorCommand"));
        topButtons.Children.Add(CommandButton("secondary", "Print / PDF", "PrintCommand"));
        var share = CommandButton("secondary", "📤 WhatsApp / SMS", "ShareCommand");
        ToolTip.SetTip(share, "Send this to the customer on WhatsApp (with the PDF) or by SMS");
        topButtons.Children.Add(share);
        var save = CommandButton("primary", "Save (Ctrl+S)", "SaveCommand");
        // Save is disabled while IsLocked is true. The Ctrl+S hot key presses this button, so the
        // shortcut does nothing when the button is disabled.
        save[!InputElement.IsEnabledProperty] = new Binding("!IsLocked");
        save.HotKey = KeyGesture.Parse("Ctrl+S");
        topButtons.Children.Add(save);
        top.Children.Add(topButtons);
        editor.Children.Add(top);

        // The lock banner appears only while IsLocked is true and shows LockReason. Its colours
        // are parsed from hex here instead of coming from app resources.
        editor.Children.Add(new Border
        {
            Background = Brush.Parse("#E0E7FF"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8),
            [!Visual.IsVisibleProperty] = new Binding("IsLocked"),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("LockReason"),
                Foreground = Brush.Parse("#3730A3"),
            },
        });

        // Party and document
        var party = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,*,*,*,*") };
        party.Children.Add(Field("Customer *", new SearchComboBox
        {
            [!SearchComboBox.ItemsSourceProperty] = new Binding("Customers"),
            [!SearchComboBox.SelectedItemProperty] = new Binding("Customer"),
            PlaceholderText = "Search customer...",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CreateKind = "customer",
            [!SearchComboBox.CreateCommandProperty] = new Binding("CreateCustomerCommand"),
        }, 0, true));
        party.Children.Add(Field("Document", new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Titles"),
            [!ComboBox.SelectedItemProperty] = new Binding("DocumentTitle"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, 1, true));
        // A NaN width leaves Width unset, so Stretch fills the grid column; the list filter
        // pickers keep a fixed 140.
        var date = DatePicker("QuoteDate", double.NaN);
        date.HorizontalAlignment = HorizontalAlignment.Stretch;
        party.Children.Add(Field("Date", date, 2, true));
        var validUntil = DatePicker("ValidUntil", double.NaN);
        validUntil.HorizontalAlignment = HorizontalAlignment.Stretch;
        party.Children.Add(Field("Valid Until", validUntil, 3, true));
        party.Children.Add(Field("Print", new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("PrintModes"),
            [!ComboBox.SelectedItemProperty] = new Binding("PrintMode"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        }, 4, false));
        editor.Children.Add(party);

        // Margin, subject and greeting
        var wording = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,*") };
        // The box accepts -100 to 10000 in steps of 1 and shows two decimals, so negative margins
        // down to -100 are allowed.
        wording.Children.Add(Field("Overall Margin % on DP", new NumericUpDown
        {
            [!NumericUpDown.ValueProperty] = new Binding("GlobalMarginPercent"),
            Minimum = -100,
            Maximum = 10000,
            Increment = 1,
            FormatString = "N2",
            Width = 160,
        }, 0, true));
        wording.Children.Add(Field("Subject", new TextBox { [!TextBox.TextProperty] = new Binding("Subject") }, 1, true));
        wording.Children.Add(Field("Greeting", new TextBox { [!TextBox.TextProperty] = new Binding("Greeting") }, 2, false));
        editor.Children.Add(wording);

        // Lines
        var linesPanel = new StackPanel { Spacing = 6 };
        // Nine columns: Item, seven right-aligned number headers in columns 1 to 7, and an
        // unlabelled 40-wide last column. The headers line up with the rows only if
        // BuildLineRowTemplate uses the same column definitions.
        var lineHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3*,90,110,100,140,110,110,110,40"),
            Margin = new Thickness(0, 0, 0, 2),
        };
        // Item has no column set, so it stays in column 0 and stays left-aligned, unlike the
        // number headers.
        lineHeader.Children.Add(new TextBlock { Text = "Item", FontWeight = FontWeight.SemiBold });
        lineHeader.Children.Add(HeaderCell("Qty", 1));
        lineHeader.Children.Add(HeaderCell("DP (₹)", 2));
        lineHeader.Children.Add(HeaderCell("Margin %", 3));
        var lastSold = HeaderCell("Last sold (₹)", 4);
        ToolTip.SetTip(lastSold, "The rate this item was last sold at, before tax - to this customer when they bought it before, else to anyone - and the margin that rate gave over the DP. Shown here only, never printed.");
        lineHeader.Children.Add(lastSold);
        lineHeader.Children.Add(HeaderCell("Rate (₹)", 5));
        lineHeader.Children.Add(HeaderCell("Amount (₹)", 6));
        lineHeader.Children.Add(HeaderCell("Margin (₹)", 7));
        linesPanel.Children.Add(lineHeader);

        // The template ignores its item and builds a fresh row for each QuotationLineRow; the
        // row's bindings then resolve against that line as its DataContext.
        linesPanel.Children.Add(new ItemsControl
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Lines"),
            ItemTemplate = new FuncDataTemplate<QuotationLineRow>((_, _) => BuildLineRowTemplate()),
        });

        // The add-item row is hidden while locked, so no lines can be added to a locked quotation
        // from here.
        var addItem = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            [!Visual.IsVisibleProperty] = new Binding("!IsLocked"),
        };
        addItem.Children.Add(new TextBlock { Text = "Add item:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        // Picking an item writes it to ItemToAdd; turning that into a new line is left to the view
        // model.
        var itemSearch = new SearchComboBox
        {
            [!SearchComboBox.ItemsSourceProperty] = new Binding("Items"),
            [!SearchComboBox.SelectedItemProperty] = new Binding("ItemToAdd"),
            PlaceholderText = "Search an item to add (its last DP is filled in)",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CreateKind = "item",
            [!SearchComboBox.CreateCommandProperty] = new Binding("CreateItemCommand"),
        };
        Grid.SetColumn(itemSearch, 1);
        addItem.Children.Add(itemSearch);
        linesPanel.Children.Add(addItem);

        editor.Children.Add(new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(8),
            BorderBrush = Resource("Line"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Child = linesPanel,
        });

        // Totals
        var totals = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*") };
        // With "₹ {0:N2}" a TotalCost of 1234.5 shows as "₹ 1,234.50" in an English culture.
        totals.Children.Add(Figure("Cost at DP", Amount("TotalCost", "₹ {0:N2}"), 0));
        totals.Children.Add(Figure("Quote Total", Amount("TotalAmount", "₹ {0:N2}"), 1));
        var margin = Amount("MarginAmount", "₹ {0:N2}");
        margin.Foreground = Resource("MoneyDeep");
        totals.Children.Add(Figure("Margin", margin, 2));
        // Markup uses "{0:N2} %" without a currency sign, so 12.5 shows as "12.50 %".
        totals.Children.Add(Figure("Markup on DP", Amount("MarkupPercent", "{0:N2} %"), 3));
        totals.Children.Add(Figure("GST", Amount("GstAmount", "₹ {0:N2}"), 4));
        var net = Amount("NetAmount", "₹ {0:N2}");
        net.FontWeight = FontWeight.Bold;
        net.FontSize = 16;
        // Net is the only figure in bold at size 16, which sets it apart from the other totals.
        totals.Children.Add(Figure("Net (rounded)", net, 5));
        editor.Children.Add(new Border
        {
            Background = Resource("SurfaceSunken"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = totals,
        });

        // Terms, bank details and narration
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };

        // The right margin of 10 separates the terms column from the bank column beside it.
        var terms = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 10, 0) };
        var termsHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var termsLabel = Text("Terms & Conditions", "label");
        termsLabel.VerticalAlignment = VerticalAlignment.Center;
        termsHeader.Children.Add(termsLabel);
        // The item template is typed as object, so it matches any entry in TermTemplates; picking
        // one writes SelectedTermTemplate.
        var termPicker = new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("TermTemplates"),
            [!ComboBox.SelectedItemProperty] = new Binding("SelectedTermTemplate"),
            PlaceholderText = "Insert saved terms...",
            Width = 220,
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildTermTemplateItem()),
        };
        Grid.SetColumn(termPicker, 1);
        termsHeader.Children.Add(termPicker);
        terms.Children.Add(termsHeader);
        terms.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Terms"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 110,
        });
        var termActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // NewTermTitle is a plain text box beside the template buttons.
        termActions.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("NewTermTitle"),
            Watermark = "Title to save these terms as",
            Width = 220,
        });
        termActions.Children.Add(CommandButton("ghost", "Save as template", "SaveTermsAsTemplateCommand"));
        termActions.Children.Add(CommandButton("ghost", "Make picked default", "MakeTermsDefaultCommand"));
        termActions.Children.Add(CommandButton("ghost", "Delete picked", "DeleteTermsTemplateCommand"));
        terms.Children.Add(termActions);
        footer.Children.Add(terms);

        // Column 1 of the footer holds bank details and the narration, under the terms on the
        // left.
        var bank = new StackPanel { Spacing = 4 };
        Grid.SetColumn(bank, 1);
        bank.Children.Add(Text("Bank Details (printed)", "label"));
        bank.Children.Add(new TextBox
        {
            [!TextBox.TextProperty] = new Binding("BankDetails"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 110,
        });
        // The top margin of 6 separates the narration caption from the bank details box above it.
        var narrationCaption = Caption("Narration (internal)");
        narrationCaption.Margin = new Thickness(0, 6, 0, 0);
        bank.Children.Add(narrationCaption);
        bank.Children.Add(new TextBox { [!TextBox.TextProperty] = new Binding("Narration") });
        footer.Children.Add(bank);

        editor.Children.Add(footer);

        return scroller;
    }

    private StackPanel BuildStatusBar()
    {
        // Row 3: the status text and a small progress bar side by side.
        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetRow(status, 3);

        var message = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("StatusMessage"),
            Foreground = Resource("InkMuted"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        message.Classes.Add("caption");
        status.Children.Add(message);

        // The bar is indeterminate because the view model exposes only IsLoading, with no progress
        // value.
        status.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            [!Visual.IsVisibleProperty] = new Binding("IsLoading"),
            Width = 120,
            Height = 4,
        });

        return status;
    }

    /// <summary>
    /// Looks the key up in the application resources once, when the control is built. It returns
    /// null when there is no application, the key is missing or the value is not a brush, which
    /// leaves the property unset. Because the brush is assigned directly, later changes to that
    /// resource do not reach controls already built.
    /// </summary>
    private static IBrush? Resource(string key) =>
        Application.Current is { } app && app.TryFindResource(key, out var value) ? value as IBrush : null;

    /// <summary>
    /// The string goes into Classes as an Avalonia style class, so styles that target it, such as
    /// h1 or label, apply to the block.
    /// </summary>
    private static TextBlock Text(string text, string cssClass)
    {
        var block = new TextBlock { Text = text };
        block.Classes.Add(cssClass);
        return block;
    }

    private static TextBlock Caption(string text) => Text(text, "caption");

    /// <summary>
    /// Right alignment puts each header over the numbers in its column; the column index places it
    /// in the line grid.
    /// </summary>
    private static TextBlock HeaderCell(string text, int column)
    {
        var cell = new TextBlock { Text = text, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(cell, column);
        return cell;
    }

    /// <summary>
    /// Each call makes a new semibold block whose text is the bound value formatted with the given
    /// StringFormat.
    /// </summary>
    private static TextBlock Amount(string path, string format) => new()
    {
        [!TextBlock.TextProperty] = new Binding(path) { StringFormat = format },
        FontWeight = FontWeight.SemiBold,
    };

    /// <summary>
    /// Places the caption above the value in a vertical stack and sets the stack's grid column.
    /// </summary>
    private static StackPanel Figure(string caption, TextBlock value, int column)
    {
        var panel = new StackPanel();
        Grid.SetColumn(panel, column);
        panel.Children.Add(Caption(caption));
        panel.Children.Add(value);
        return panel;
    }

    /// <summary>
    /// Puts a caption above the editor and sets the stack's grid column. Spaced adds a right margin
    /// of 10 so neighbouring fields do not touch; callers pass false for the last column.
    /// </summary>
    private static StackPanel Field(string caption, Control editor, int column, bool spaced)
    {
        var panel = new StackPanel { Spacing = 4 };
        if (spaced) panel.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(panel, column);
        panel.Children.Add(Caption(caption));
        panel.Children.Add(editor);
        return panel;
    }

    /// <summary>
    /// The command comes from a binding on the given path, so the button uses whatever command the
    /// DataContext exposes under that name.
    /// </summary>
    private static Button CommandButton(string cssClass, string text, string commandPath)
    {
        var button = new Button { Content = text };
        button.Classes.Add(cssClass);
        button[!Button.CommandProperty] = new Binding(commandPath);
        return button;
    }

    /// <summary>
    /// Every picker converts its bound value through DateConverters.OffsetToDateTime and shows the
    /// same pattern as the list's date columns. Pass double.NaN as the width to let the picker
    /// stretch.
    /// </summary>
    private static CalendarDatePicker DatePicker(string path, double width) => new()
    {
        [!CalendarDatePicker.SelectedDateProperty] = new Binding(path) { Converter = DateConverters.OffsetToDateTime },
        SelectedDateFormat = CalendarDatePickerFormat.Custom,
        CustomDateFormatString = "dd-MMM-yyyy",
        Width = width,
    };

    /// <summary>
    /// Adds the "num" style class to the cells, so styles that target that class apply only to
    /// these number columns.
    /// </summary>
    private static DataGridTextColumn NumberColumn(string header, Binding binding, double width)
    {
        var column = new DataGridTextColumn { Header = header, Binding = binding, Width = new DataGridLength(width) };
        column.CellStyleClasses.Add("num");
        return column;
    }
}
