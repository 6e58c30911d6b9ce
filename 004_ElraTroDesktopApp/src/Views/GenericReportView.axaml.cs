/*
 * Shows a report view model in two ways: a data grid for the selected table and, for single-page
 * reports, a stack of every non-empty table built in code. The constructor puts the tab and
 * summary-card templates on their item controls and hooks the grid's input handlers. It also hooks
 * a DataContext handler that moves the subscriptions from the old view model to the new one and
 * rebuilds both the grid and the page. A SelectedTable change rebuilds only the grid, and
 * TablesReloaded rebuilds only the page. Grid gestures go to the view model, which decides what
 * drilling, opening a group or explaining does.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.VisualTree;
using ElraTro.Desktop.App.ViewModels;

namespace ElraTro.Desktop.App.Views;

public partial class GenericReportView : UserControl
{
    /// <summary>
    /// The view model this view is subscribed to, kept so its handlers can be removed before the
    /// context is replaced.
    /// </summary>
    private GenericReportViewModel? _vm;

    public GenericReportView()
    {
        InitializeComponent();
        SummaryCards.ItemsPanel = CardsPanelTemplate;
        SummaryCards.ItemTemplate = CardTemplate;
        TableTabs.ItemsPanel = TitlesPanelTemplate;
        TableTabs.ItemTemplate = TitleTemplate;
        // A double-tap on a grid row opens what stands behind it, or opens / closes a group row.
        ReportGrid.DoubleTapped += OnGridDoubleTapped;
        // Keys on the selected row, ahead of the grid's own: Enter drills like a double-click, Right /
        // Left open or close a group (Left then moves to its parent), Ctrl+I explains a margin.
        ReportGrid.AddHandler(KeyDownEvent, OnGridKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // The grid is rebuilt for the selected table whenever the view model or its table changes.
        DataContextChanged += (_, _) =>
        {
            // Detaching first stops an earlier view model from rebuilding this view after the
            // context has moved on.
            if (_vm is not null) { _vm.PropertyChanged -= OnVmChanged; _vm.TablesReloaded -= BuildPage; }
            _vm = DataContext as GenericReportViewModel;
            if (_vm is not null) { _vm.PropertyChanged += OnVmChanged; _vm.TablesReloaded += BuildPage; }
            // Runs even when the new context is not a GenericReportViewModel; then null is passed
            // and BuildPage just clears the page.
            BuildGrid(_vm?.SelectedTable);
            BuildPage();
        };
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other property changes are ignored here.
        if (e.PropertyName == nameof(GenericReportViewModel.SelectedTable)) BuildGrid(_vm?.SelectedTable);
    }

    private void OnGridDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (_vm is null || e.Source is not Visual source) return;
        // The tap source may be an element inside a cell, so the search walks up from it, itself
        // included, to its DataGridRow. Taps on headers or empty space find no ReportGridRow and
        // are left to the grid.
        if (source.FindAncestorOfType<DataGridRow>(true)?.DataContext is not ReportGridRow row) return;
        e.Handled = true;
        _vm.OnRowDoubleClicked(row);
    }

    private void OnGridKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // With no ReportGridRow selected no key is taken, so the grid handles it as usual.
        if (_vm is null || ReportGrid.SelectedItem is not ReportGridRow row) return;
        if (e.Key == Avalonia.Input.Key.Enter && e.KeyModifiers == Avalonia.Input.KeyModifiers.None)
        {
            e.Handled = true;
            _vm.OnRowDoubleClicked(row);
        }
        else if (e.Key is Avalonia.Input.Key.Left or Avalonia.Input.Key.Right && e.KeyModifiers == Avalonia.Input.KeyModifiers.None
            && _vm.SetGroupOpen(row, e.Key == Avalonia.Input.Key.Right) is { } next)
        {
            // SetGroupOpen returns the row to select next; a null result skips this branch and
            // leaves the key unhandled.
            e.Handled = true;
            ReportGrid.SelectedItem = next;
        }
        else if (e.Key == Avalonia.Input.Key.I && e.KeyModifiers == Avalonia.Input.KeyModifiers.Control && _vm.IsMarginReport)
        {
            e.Handled = true;
            _vm.ExplainMargin(row);
        }
    }

    /// <summary>
    /// A single-page report shows every table at once, one under another: its title, its column
    /// strip and its rows as PageRow draws them, with the columns at the widths the grid would give.
    /// </summary>
    private void BuildPage()
    {
        PageStack.Children.Clear();
        // The page is always cleared first, so a null or multi-page view model leaves it empty.
        if (_vm is not { IsSinglePage: true } vm) return;
        // Tables with no rows are skipped entirely, title included.
        foreach (var table in vm.Tables.Where(t => t.Rows.Count > 0))
        {
            // Builds a ColumnDefinitions string: widths 120 and 80.5 give "120,80.5". Invariant
            // culture keeps a decimal comma from splitting one width into two columns.
            var columns = string.Join(",", table.Columns.Select((c, i) =>
                FitWidth(table, c, i).ToString(System.Globalization.CultureInfo.InvariantCulture)));
            PageStack.Children.Add(new TextBlock
            {
                Text = table.Title, Foreground = PageTitle, FontWeight = FontWeight.SemiBold, FontSize = 15,
                Margin = new Thickness(0, 14, 0, 6),
            });
            var head = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
            for (var i = 0; i < table.Columns.Count; i++)
            {
                var header = new TextBlock
                {
                    Text = table.Columns[i].Header.ToUpperInvariant(), FontWeight = FontWeight.SemiBold, FontSize = 11,
                    Foreground = PageMuted, Margin = new Thickness(i == 0 ? 14 : 8, 6, 8, 6),
                    TextAlignment = table.Columns[i].IsNumeric ? TextAlignment.Right : TextAlignment.Left,
                };
                Grid.SetColumn(header, i);
                head.Children.Add(header);
            }
            // A bottom-only border draws one rule under the header strip.
            PageStack.Children.Add(new Border { Background = PageHeadBack, BorderBrush = PageLine, BorderThickness = new Thickness(0, 0, 0, 1), Child = head });
            // Each row gets the same column string as the header, so cells line up under their
            // headers.
            foreach (var row in vm.PageRows(table))
                PageStack.Children.Add(PageRow(vm, table, row, columns));
        }
    }

    /// <summary>
    /// A horizontal WrapPanel lets tab titles flow onto another line when the width runs out.
    /// </summary>
    private static readonly ITemplate<Panel?> TitlesPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Each tab item becomes a TextBlock bound to the item's Title.
    /// </summary>
    private static readonly IDataTemplate TitleTemplate =
        new FuncDataTemplate<object>((_, _) => BuildTitle());

    /// <summary>
    /// Summary cards wrap the same way as the tabs.
    /// </summary>
    private static readonly ITemplate<Panel?> CardsPanelTemplate =
        new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

    private static readonly IDataTemplate CardTemplate =
        new FuncDataTemplate<object>((_, _) => BuildCard());

    private static Control BuildTitle()
    {
        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12.5
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        return title;
    }

    private static Control BuildCard()
    {
        var card = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.Parse("#FFFAFBFC")),
            BorderBrush = new ImmutableSolidColorBrush(Color.Parse("#1A0F172A")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 3, 10, 3),
            Margin = new Thickness(0, 5, 8, 3),
            MinWidth = 120,
            MaxWidth = 260
        };
        // The label also appears as a tooltip, since the label text is trimmed with an ellipsis
        // once the card reaches its 260 maximum width.
        card.Bind(ToolTip.TipProperty, new Binding("Label"));

        var content = new StackPanel { Spacing = 0 };
        card.Child = content;

        var label = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(Color.Parse("#FF757575")),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        content.Children.Add(label);

        var value = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 14
        };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        // The value's colour follows its Tone through ReportConverters.ToneToBrush.
        value.Bind(TextBlock.ForegroundProperty, new Binding("Tone") { Converter = ReportConverters.ToneToBrush });
        content.Children.Add(value);

        return card;
    }
}
