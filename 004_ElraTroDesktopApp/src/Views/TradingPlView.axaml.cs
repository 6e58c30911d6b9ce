/*
 * Builds the Trading and Profit and Loss screen entirely in code, with no markup. The screen has a
 * header bar, three summary cards shown only while HasData is true, and a filter card. The filter
 * card holds date, layout, detail and highlight controls, preset chips, action buttons, message
 * banners and the sideways-scrolling table. Every value and command reaches the view through
 * bindings by property name on the DataContext. The small static helpers each return one
 * configured control for that tree. The list and its scroll viewer are registered by name, and the
 * list's taps and key presses go to OnTapped and OnKeyDown.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using ElraTro.Desktop.App.ViewModels;
using PathShape = Avalonia.Controls.Shapes.Path;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// Trading and Profit and Loss. The grid scrolls sideways: Vertical holds one
/// column for the period, Monthly one column per month with a Total.
/// </summary>
public partial class TradingPlView : UserControl
{
    /// <summary>
    /// The row template is built once and used both as the "PlRow" resource and as the list's
    /// ItemTemplate, so both refer to the same instance. The table border's width comes from
    /// TableWidth, which is what gives the outer ScrollViewer something to scroll sideways. That
    /// viewer disables vertical scrolling, so the list sitting in the star row does its own
    /// vertical scrolling. The outer grid places children in rows 0, 2 and 3, leaving Auto row 1
    /// empty. The names are registered and the scope is completed before the view is shown.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();

        IDataTemplate plRow = BuildPlRowTemplate();
        Resources.Add("PlRow", plRow);

        Styles.Add(FrozenCellStyle(x => x, "#FFFFFFFF"));
        Styles.Add(FrozenCellStyle(x => x.Class(":pointerover"), "#FFF5F5F5"));
        Styles.Add(FrozenCellStyle(x => x.Class(":selected"), "#FFEBF1FC"));
        Styles.Add(FrozenCellStyle(x => x.Class(":selected").Class(":pointerover"), "#FFE3EBFB"));

        var plList = new ListBox
        {
            [Grid.RowProperty] = 1,
            Name = "PlList",
            Classes = { "rList" },
            [!ItemsControl.ItemsSourceProperty] = new Binding("Lines"),
            ItemTemplate = plRow,
            SelectionMode = SelectionMode.Single,
        };
        plList.Tapped += OnTapped;
        plList.KeyDown += OnKeyDown;

        var hScroll = new ScrollViewer
        {
            [Grid.RowProperty] = 3,
            Name = "HScroll",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Border
            {
                Classes = { "rTable" },
                [!Layoutable.WidthProperty] = new Binding("TableWidth"),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Stretch,
                Child = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,*"),
                    Children =
                    {
                        new Border
                        {
                            Classes = { "rHead" },
                            Child = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Children =
                                {
                                    new Border
                                    {
                                        Classes = { "frz" },
                                        ZIndex = 1,
                                        Background = Hex("#FFF5F7FA"),
                                        Child = new TextBlock { Classes = { "rTh" }, Text = "PARTICULARS", Width = 340 },
                                    },
                                    new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("Heads"),
                                        ItemsPanel = CellsPanelTemplate,
                                        ItemTemplate = HeaderCellTemplate,
                                    },
                                },
                            },
                        },
                        plList,
                    },
                },
            },
        };

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
            Margin = new Thickness(14, 6, 14, 10),
            Children =
            {
                new Grid
                {
                    [Grid.RowProperty] = 0,
                    ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,*"),
                    Margin = new Thickness(0, 0, 0, 6),
                    Children =
                    {
                        new Button
                        {
                            [Grid.ColumnProperty] = 0,
                            Classes = { "rBack" },
                            [!Button.CommandProperty] = new Binding("CloseCommand"),
                            VerticalAlignment = VerticalAlignment.Center,
                            [ToolTip.TipProperty] = "Back (Esc)",
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 6,
                                Children =
                                {
                                    new PathShape
                                    {
                                        Data = Geometry.Parse("M20 11H7.83l5.59-5.59L12 4l-8 8 8 8 1.41-1.41L7.83 13H20z"),
                                        Fill = Hex("#FF2F6FE4"),
                                        Width = 16,
                                        Height = 16,
                                        Stretch = Stretch.Uniform,
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                    new TextBlock { Text = "Back", VerticalAlignment = VerticalAlignment.Center },
                                },
                            },
                        },
                        new Border
                        {
                            [Grid.ColumnProperty] = 1,
                            Width = 1,
                            Height = 20,
                            Background = Hex("#1F000000"),
                            Margin = new Thickness(6, 0, 10, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        new PathShape
                        {
                            [Grid.ColumnProperty] = 2,
                            Data = Geometry.Parse("M3.5 18.49l6-6.01 4 4L22 6.92l-1.41-1.41-7.09 7.97-4-4L2 16.99z"),
                            Fill = Hex("#FF2E7D32"),
                            Width = 20,
                            Height = 20,
                            Stretch = Stretch.Uniform,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 3,
                            Classes = { "rTitle" },
                            [!TextBlock.TextProperty] = new Binding("ReportTitle"),
                            Margin = new Thickness(8, 0, 0, 0),
                        },
                        new TextBlock
                        {
                            [Grid.ColumnProperty] = 4,
                            [!TextBlock.TextProperty] = new Binding("PeriodText"),
                            FontSize = 12,
                            Foreground = Hex("#FF757575"),
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(12, 2, 0, 0),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                    },
                },
                new UniformGrid
                {
                    [Grid.RowProperty] = 2,
                    Columns = 3,
                    Margin = new Thickness(0, 0, 0, 8),
                    [!Visual.IsVisibleProperty] = new Binding("HasData"),
                    Children =
                    {
                        Card("SALES & DIRECT INCOME", new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("SalesText") { StringFormat = "₹ {0}" },
                            FontSize = 16,
                            FontWeight = FontWeight.Bold,
                        }, 12),
                        Card("GROSS PROFIT", ProfitFigure("GrossProfitText", "GrossProfitBrush", "GrossMarginText"), 12),
                        Card("NET PROFIT", ProfitFigure("NetProfitText", "NetProfitBrush", "NetMarginText"), 0),
                    },
                },
                new Border
                {
                    [Grid.RowProperty] = 3,
                    Classes = { "rCard" },
                    Child = new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*"),
                        Children =
                        {
                            new Grid
                            {
                                [Grid.RowProperty] = 0,
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                Margin = new Thickness(0, 0, 0, 4),
                                Children =
                                {
                                    new WrapPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Children =
                                        {
                                            Field("From", DateBox("FromDate")),
                                            Field("To", DateBox("ToDate")),
                                            Segment("Vertical: one column for the period. Monthly: each month side by side with a Total (Alt+M)",
                                                new StackPanel
                                                {
                                                    Orientation = Orientation.Horizontal,
                                                    Children =
                                                    {
                                                        SegmentToggle("Vertical", "IsVerticalChoice"),
                                                        SegmentDivider(),
                                                        SegmentToggle("Monthly side by side", "IsMonthlyChoice"),
                                                    },
                                                }),
                                            Segment("Condensed shows the primary groups; Detailed opens each one level (Alt+F1)",
                                                new StackPanel
                                                {
                                                    Orientation = Orientation.Horizontal,
                                                    Children =
                                                    {
                                                        SegmentToggle("Condensed", "IsCondensedChoice"),
                                                        SegmentDivider(),
                                                        SegmentToggle("Detailed", "IsDetailedChoice"),
                                                    },
                                                }),
                                            Segment("Colour drastic changes: green where they increase profit (more sales or profit, less expense), red where they reduce it. Nominal changes stay plain.",
                                                SegmentToggle("Highlight changes", "IsHighlight")),
                                            Field("Drastic at", Picker("ThresholdChoices", "ThresholdChoice", 130), "IsHighlight"),
                                            Field("Compare with", Picker("CompareChoices", "CompareChoice", 190), "ShowCompareChoice"),
                                            new StackPanel
                                            {
                                                Orientation = Orientation.Horizontal,
                                                Spacing = 6,
                                                Margin = new Thickness(0, 5, 10, 3),
                                                VerticalAlignment = VerticalAlignment.Center,
                                                Children =
                                                {
                                                    Chip("This month", "ThisMonth"),
                                                    Chip("Last month", "LastMonth"),
                                                    Chip("This quarter", "ThisQuarter"),
                                                    Chip("This FY", "ThisFY"),
                                                    Chip("Last FY", "LastFY"),
                                                },
                                            },
                                        },
                                    },
                                    new StackPanel
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 4,
                                        VerticalAlignment = VerticalAlignment.Top,
                                        Margin = new Thickness(8, 6, 0, 0),
                                        Children =
                                        {
                                            new ProgressBar
                                            {
                                                IsIndeterminate = true,
                                                Width = 60,
                                                [!Visual.IsVisibleProperty] = new Binding("IsLoading"),
                                                VerticalAlignment = VerticalAlignment.Center,
                                                Margin = new Thickness(0, 0, 8, 0),
                                            },
                                            new Button
                                            {
                                                Classes = { "rOutline" },
                                                Content = "Expand all",
                                                [!Button.CommandProperty] = new Binding("ExpandAllCommand"),
                                                VerticalAlignment = VerticalAlignment.Center,
                                                [ToolTip.TipProperty] = "Open every group down to the ledgers",
                                            },
                                            new Button
                                            {
                                                Classes = { "rOutline" },
                                                Content = "Collapse",
                                                [!Button.CommandProperty] = new Binding("CollapseAllCommand"),
                                                VerticalAlignment = VerticalAlignment.Center,
                                                Margin = new Thickness(0, 0, 6, 0),
                                            },
                                            IconButton("ExportCsvCommand", "Export CSV",
                                                "M18 15v3H6v-3H4v3c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2v-3zm-1-4-1.41-1.41L13 12.17V4h-2v8.17L8.41 9.59 7 11l5 5z"),
                                            IconButton("PrintCommand", "Print",
                                                "M19 8h-1V3H6v5H5c-1.66 0-3 1.34-3 3v6h4v4h12v-4h4v-6c0-1.66-1.34-3-3-3M8 5h8v3H8zm8 12v2H8v-4h8zm2-2v-2H6v2H4v-4c0-.55.45-1 1-1h14c.55 0 1 .45 1 1v4z"),
                                        },
                                    },
                                },
                            },
                            new StackPanel
                            {
                                [Grid.RowProperty] = 1,
                                Spacing = 4,
                                Children =
                                {
                                    Message("rError", "ErrorMessage"),
                                    Message("rInfo", "NoteMessage"),
                                },
                            },
                            new StackPanel
                            {
                                [Grid.RowProperty] = 2,
                                Spacing = 4,
                                Margin = new Thickness(2, 0, 0, 4),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Text = "Click or Enter: a headline or group opens in place, a ledger opens its statement (a month's figure opens that month), then the voucher. Esc goes back.",
                                        FontSize = 11,
                                        Foreground = Hex("#FF757575"),
                                        TextTrimming = TextTrimming.CharacterEllipsis,
                                    },
                                    new WrapPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        [!Visual.IsVisibleProperty] = new Binding("IsHighlight"),
                                        Children =
                                        {
                                            Badge("Better for profit", "#242E7D32", "#FF1B5E20", 6),
                                            Badge("Worse for profit", "#21D32F2F", "#FFB71C1C", 8),
                                            new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Binding("HighlightLegend"),
                                                FontSize = 11,
                                                Foreground = Hex("#FF757575"),
                                                VerticalAlignment = VerticalAlignment.Center,
                                                TextWrapping = TextWrapping.Wrap,
                                            },
                                        },
                                    },
                                },
                            },
                            hScroll,
                        },
                    },
                },
            },
        };

        names.Register("HScroll", hScroll);
        names.Register("PlList", plList);
        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// A new immutable brush is parsed from the ARGB hex text on every call.
    /// </summary>
    private static IBrush Hex(string color) => new ImmutableSolidColorBrush(Color.Parse(color));

    /// <summary>
    /// The caller's function adds pseudo-classes to the ListBoxItem part of the selector. For
    /// example, x =&gt; x.Class(":selected") gives PlList, then any ListBoxItem:selected, then any
    /// Border with class "frz". These styles are added in the order plain, hover, selected, then
    /// selected with hover.
    /// </summary>
    private static Style FrozenCellStyle(Func<Selector, Selector> item, string background) =>
        new(x => item(x.OfType<ListBox>().Name("PlList").Descendant().OfType<ListBoxItem>()).Descendant().OfType<Border>().Class("frz"))
        {
            // All four backgrounds passed in use alpha FF, so the frozen cells are painted fully
            // opaque.
            Setters = { new Setter(Border.BackgroundProperty, Hex(background)) },
        };

    /// <summary>
    /// The right margin is 12 for the first two cards and 0 for the last, which leaves gaps only
    /// between the three UniformGrid columns.
    /// </summary>
    private static Border Card(string caption, Control figure, double right) => new()
    {
        Classes = { "rCard" },
        Margin = new Thickness(0, 0, right, 0),
        Padding = new Thickness(12, 6, 12, 6),
        Child = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock { Text = caption, FontSize = 10.5, FontWeight = FontWeight.Bold, Foreground = Hex("#FF757575") },
                figure,
            },
        },
    };

    /// <summary>
    /// The amount's colour comes from the bound brush path, so the view model decides the colour
    /// per figure.
    /// </summary>
    private static StackPanel ProfitFigure(string amount, string brush, string note) => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 10,
        Children =
        {
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(amount) { StringFormat = "₹ {0}" },
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                [!TextBlock.ForegroundProperty] = new Binding(brush),
            },
            new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(note),
                FontSize = 13,
                Foreground = Hex("#FF757575"),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 3),
            },
        },
    };

    /// <summary>
    /// The input is added before the label in a plain Panel, so the two overlap and the label is
    /// drawn above the input. Without visibleWhen, the field is always visible.
    /// </summary>
    private static Panel Field(string label, Control input, string? visibleWhen = null)
    {
        var field = new Panel
        {
            Classes = { "rField" },
            Margin = new Thickness(0, 5, 10, 3),
            Children =
            {
                input,
                new TextBlock { Classes = { "rLabel" }, Text = label },
            },
        };
        if (visibleWhen != null) field[!Visual.IsVisibleProperty] = new Binding(visibleWhen);
        return field;
    }

    /// <summary>
    /// The converter carries values between the view model's DateOnly value and the picker's
    /// DateTime selection, and the picker shows dates as dd-MMM-yyyy.
    /// </summary>
    private static CalendarDatePicker DateBox(string path) => new()
    {
        [!CalendarDatePicker.SelectedDateProperty] = new Binding(path) { Converter = DateConverters.DateOnlyToDateTime },
        SelectedDateFormat = CalendarDatePickerFormat.Custom,
        CustomDateFormatString = "dd-MMM-yyyy",
        Width = 142,
    };

    /// <summary>
    /// The items and the selection bind to separate paths, for example ThresholdChoices and
    /// ThresholdChoice.
    /// </summary>
    private static ComboBox Picker(string items, string selected, double width) => new()
    {
        [!ItemsControl.ItemsSourceProperty] = new Binding(items),
        [!SelectingItemsControl.SelectedItemProperty] = new Binding(selected),
        Width = width,
    };

    private static Border Segment(string tip, Control child) => new()
    {
        Classes = { "rSeg" },
        Margin = new Thickness(0, 5, 10, 3),
        [ToolTip.TipProperty] = tip,
        Child = child,
    };

    /// <summary>
    /// Each toggle's checked state follows its own bound flag, and nothing in this view links the
    /// two toggles of a segment.
    /// </summary>
    private static ToggleButton SegmentToggle(string text, string isChecked) => new()
    {
        Classes = { "rSeg" },
        Content = text,
        [!ToggleButton.IsCheckedProperty] = new Binding(isChecked),
    };

    private static Border SegmentDivider() => new()
    {
        Width = 1,
        Background = Hex("#1F000000"),
    };

    /// <summary>
    /// Every chip shares SetPresetCommand; the string parameter ("ThisMonth", "LastFY", ...) selects the
    /// range.
    /// </summary>
    private static Button Chip(string text, string period) => new()
    {
        Classes = { "rChip" },
        Content = text,
        [!Button.CommandProperty] = new Binding("SetPresetCommand"),
        CommandParameter = period,
    };

    /// <summary>
    /// The button shows only a 20-pixel icon, so the tooltip is the only text that names the
    /// action.
    /// </summary>
    private static Button IconButton(string command, string tip, string data) => new()
    {
        Classes = { "rIcon" },
        [!Button.CommandProperty] = new Binding(command),
        [ToolTip.TipProperty] = tip,
        Content = new PathShape
        {
            Data = Geometry.Parse(data),
            Fill = Hex("#FF616161"),
            Width = 20,
            Height = 20,
            Stretch = Stretch.Uniform,
        },
    };

    /// <summary>
    /// Shows only while the bound text is non-empty, so clearing ErrorMessage or NoteMessage to null or "" hides
    /// the banner.
    /// </summary>
    private static Border Message(string kind, string path) => new()
    {
        Classes = { kind },
        Margin = new Thickness(0, 0, 0, 6),
        [!Visual.IsVisibleProperty] = new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty },
        Child = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(path),
            TextWrapping = TextWrapping.Wrap,
        },
    };

    /// <summary>
    /// The background and text colours are ARGB hex strings, and the right margin spaces badges
    /// within the legend row.
    /// </summary>
    private static Border Badge(string text, string background, string foreground, double right) => new()
    {
        Background = Hex(background),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(8, 2, 8, 2),
        Margin = new Thickness(0, 0, right, 0),
        Child = new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = Hex(foreground),
        },
    };
}
