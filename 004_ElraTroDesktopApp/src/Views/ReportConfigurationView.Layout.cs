/*
 * Builds the report configuration screen in code, as a four-row grid holding a header, notices, a
 * two-tab area and a status line, and sets that grid as the control's content. Every changing
 * value comes from string-path bindings against the inherited DataContext, so the view model must
 * expose properties such as ErrorMessage, IsLoading, SearchText, SelectedTabIndex,
 * FilteredConfigLines and FilteredGpPlHeads under exactly those names. Brushes are looked up once
 * from application resources by SetResource while the tree is built. Each list row comes from
 * CreateReportItemView or CreateGpPlHeadItemView, called once per item by a typed data template.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class ReportConfigurationView : UserControl
{
    /// <summary>
    /// Each factory sets its own Grid.Row (0 to 3), so the row decides placement, not the order of
    /// the Add calls. Only row 2 is star-sized, so the tabs take whatever height is left after the
    /// header, notices and status line take their natural height.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(24, 18, 24, 14)
        };

        root.Children.Add(CreateHeader());
        root.Children.Add(CreateNotices());
        root.Children.Add(CreateTabs());
        root.Children.Add(CreateStatusLine());

        Content = root;
    }

    private static Control CreateHeader()
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 14)
        };
        Grid.SetRow(header, 0);

        // The icon and the title sit side by side, and the subtitle is stacked below them in
        // titleBlock, which stays in column 0.
        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        var icon = new TextBlock
        {
            Text = "⚙",
            FontSize = 20,
            VerticalAlignment = VerticalAlignment.Center
        };
        // If the BrandBlue key is not found, nothing is set and the icon keeps its inherited
        // foreground.
        SetResource(icon, TextBlock.ForegroundProperty, "BrandBlue");
        titleRow.Children.Add(icon);

        titleRow.Children.Add(new TextBlock
        {
            Text = "Dash Board Report Config",
            Classes = { "h1" }
        });

        var titleBlock = new StackPanel { Spacing = 4 };
        titleBlock.Children.Add(titleRow);
        titleBlock.Children.Add(new TextBlock
        {
            Text = "Configure default Account Groups, Item Groups, Dormancy Days, and GP PL mappings. Saved configurations are stored in the database and automatically apply to both Desktop and Web ERP versions.",
            Classes = { "subtitle" },
            MaxWidth = 800,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextWrapping = TextWrapping.Wrap
        });
        header.Children.Add(titleBlock);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Top
        };
        // Column 1 is Auto, so the buttons keep their natural width. The star column gives the
        // title block the rest of the space, and its subtitle wraps once it reaches its 800 width
        // cap.
        Grid.SetColumn(actions, 1);
        // These bind by name to SaveAllGeneralConfigsCommand, LoadCommand and CloseCommand on the
        // view model, so renaming those properties breaks the buttons without a compile error.
        actions.Children.Add(CreateCommandButton("primary", "Save All Changes", "SaveAllGeneralConfigsCommand"));
        actions.Children.Add(CreateCommandButton("secondary", "Reload", "LoadCommand"));
        actions.Children.Add(CreateCommandButton("ghost", "Back", "CloseCommand"));
        header.Children.Add(actions);

        return header;
    }

    private static Control CreateNotices()
    {
        var notices = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(notices, 1);

        // The Auto column keeps the info glyph at its own width, so the text in the star column
        // wraps beside it and not under it.
        var infoGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        var infoIcon = new TextBlock
        {
            Text = "ℹ",
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        SetResource(infoIcon, TextBlock.ForegroundProperty, "BrandBlue");
        infoGrid.Children.Add(infoIcon);

        var infoText = new TextBlock
        {
            Text = "Settings configured here are saved directly to the database. Whether you or another user accesses ElraTro via Desktop or Web, these rules and mappings are uniformly applied.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(infoText, 1);
        SetResource(infoText, TextBlock.ForegroundProperty, "Ink");
        infoGrid.Children.Add(infoText);

        var info = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8),
            Child = infoGrid
        };
        SetResource(info, Border.BackgroundProperty, "BrandTealSoft");
        SetResource(info, Border.BorderBrushProperty, "BrandTeal");
        notices.Children.Add(info);

        // ErrorMessage feeds both the text and, through the converter, the visibility of the
        // surrounding border.
        var errorText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        SetResource(errorText, TextBlock.ForegroundProperty, "Danger");

        var error = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 8),
            Child = errorText
        };
        SetResource(error, Border.BackgroundProperty, "DangerSoft");
        // Without this converter the Danger-coloured box would still show as an empty strip when
        // there is no error. A null or empty ErrorMessage hides it entirely.
        error.Bind(IsVisibleProperty, new Binding("ErrorMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        notices.Children.Add(error);

        var progress = new ProgressBar
        {
            IsIndeterminate = true,
            Height = 3,
            Margin = new Thickness(0, 4, 0, 4)
        };
        // This only shows while IsLoading is true. The bar is indeterminate, so it signals activity,
        // not how far along the work is.
        progress.Bind(IsVisibleProperty, new Binding("IsLoading"));
        notices.Children.Add(progress);

        return notices;
    }

    private Control CreateTabs()
    {
        var tabs = new TabControl();
        Grid.SetRow(tabs, 2);
        // There are exactly two tabs, so SelectedTabIndex 0 means the reports tab and 1 means the
        // GP PL tab.
        tabs.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedTabIndex"));

        tabs.Items.Add(new TabItem
        {
            Header = "Business Monitor & General Reports",
            Content = CreateReportsTab()
        });
        tabs.Items.Add(new TabItem
        {
            Header = "GP PL Custom Head Mapping",
            Content = CreateGpPlTab()
        });

        return tabs;
    }

    private Control CreateReportsTab()
    {
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(0, 12, 0, 0)
        };

        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(toolbar, 0);

        var filter = new TextBox
        {
            Width = 360,
            Watermark = "Filter report (e.g. Bad Debtor, Key Material)..."
        };
        // This box and the GP PL search box bind the same SearchText property, so text typed in
        // one tab shows up in the other.
        filter.Bind(TextBox.TextProperty, new Binding("SearchText"));
        toolbar.Children.Add(filter);
        content.Children.Add(toolbar);

        // FuncDataTemplate<ReportConfigItemViewModel> only builds rows for items of that type,
        // through CreateReportItemView.
        var list = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ReportConfigItemViewModel>((item, _) => CreateReportItemView(item))
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilteredConfigLines"));

        // The ScrollViewer sits in the star row, which bounds its height, so a long list scrolls
        // instead of pushing the status line off screen.
        var scroller = new ScrollViewer { Content = list };
        Grid.SetRow(scroller, 1);
        content.Children.Add(scroller);

        return content;
    }

    private Control CreateGpPlTab()
    {
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(0, 12, 0, 0)
        };

        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Margin = new Thickness(0, 0, 0, 12)
        };
        Grid.SetRow(toolbar, 0);

        var search = new TextBox
        {
            Width = 340,
            Watermark = "Search head (e.g. Labour, Salary, Freight)..."
        };
        search.Bind(TextBox.TextProperty, new Binding("SearchText"));
        toolbar.Children.Add(search);

        var sectionPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(sectionPanel, 1);

        sectionPanel.Children.Add(new TextBlock
        {
            Text = "Section:",
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "label" }
        });

        // The combo lists GpPlSections, and its selection is bound to SelectedGpPlSection, so the
        // chosen section comes from the view model when the tab is built.
        var sections = new ComboBox { Width = 160 };
        sections.Bind(ItemsControl.ItemsSourceProperty, new Binding("GpPlSections"));
        sections.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedGpPlSection"));
        sectionPanel.Children.Add(sections);

        toolbar.Children.Add(sectionPanel);
        content.Children.Add(toolbar);

        // Rows are built by CreateGpPlHeadItemView, and only for GpPlHeadItemViewModel items.
        var list = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<GpPlHeadItemViewModel>((item, _) => CreateGpPlHeadItemView(item))
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilteredGpPlHeads"));

        var scroller = new ScrollViewer { Content = list };
        Grid.SetRow(scroller, 1);
        content.Children.Add(scroller);

        return content;
    }

    private static Control CreateStatusLine()
    {
        var status = new TextBlock
        {
            Classes = { "caption" },
            Margin = new Thickness(0, 8, 0, 0)
        };
        // Row 3 is Auto, so the status line takes up only as much height as its text needs.
        Grid.SetRow(status, 3);
        status.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        return status;
    }

    /// <summary>
    /// styleClass picks the theme style ("primary", "secondary" or "ghost" in this file).
    /// commandPath is a binding path resolved at runtime, so a wrong name shows up only as a
    /// binding error, not at compile time.
    /// </summary>
    private static Button CreateCommandButton(string styleClass, string caption, string commandPath)
    {
        var button = new Button
        {
            Content = caption,
            Classes = { styleClass }
        };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// The lookup runs against Application.Current, not against the target's own tree, so only
    /// application-level keys are found. The value is copied in once with SetValue, so later
    /// changes to that resource do not reach the control.
    /// </summary>
    private static void SetResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // When there is no current application, or the key is not found, the property keeps its
        // default or inherited value instead of throwing.
        if (Application.Current is { } app && app.TryFindResource(key, out var value))
        {
            target.SetValue(property, value);
        }
    }
}
