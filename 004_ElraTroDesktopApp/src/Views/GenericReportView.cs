/*
 * Renders a report table in two ways that share one palette, one sign-colouring converter and one
 * rule for which columns are signed. BuildGrid rebuilds the ErpGrid's template columns for a table
 * and binds them to the view model's DisplayedRows, with column layout persisted per report and
 * table. PageRow builds one static Border-wrapped Grid for a single row of the page-style layout
 * and styles it by row kind. In the page layout, expandable rows open on a single tap and ledger,
 * voucher or stock rows open on a double tap, both through the view model's
 * OnPageRowDoubleClicked.
 */
using System.Linq;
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
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Core.Reports;

namespace ElraTro.Desktop.App.Views;

public partial class GenericReportView : UserControl
{
    private static readonly IBrush ProfitBrush = new SolidColorBrush(Color.Parse("#2E7D32"));
    private static readonly IBrush LossBrush = new SolidColorBrush(Color.Parse("#D32F2F"));
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.Parse("#212121"));
    /// <summary>
    /// After leading whitespace, text starting with "-" or "(" is a loss. Other text is green only
    /// if it holds a digit from 1 to 9, so "0.00", blanks and null stay plain. For example, "(50)"
    /// is red, "1,200" is green and "0.00" uses TextBrush.
    /// </summary>
    private static readonly IValueConverter SignBrush = new FuncValueConverter<string, IBrush>(v =>
    {
        if (!string.IsNullOrWhiteSpace(v) && (v.TrimStart().StartsWith("-") || v.TrimStart().StartsWith("(")))
            return LossBrush;
        return v is not null && v.Any(char.IsDigit) && v.Any(c => c is >= '1' and <= '9') ? ProfitBrush : TextBrush;
    });

    /// <summary>
    /// Palette for the page-style rows: the row rule line, backgrounds for group and total rows, a
    /// hover tint, and muted text for grand totals.
    /// </summary>
    private static readonly IBrush PageLine = new SolidColorBrush(Color.Parse("#E0E4EA"));
        private static readonly IBrush PageHeadBack = new SolidColorBrush(Color.Parse("#F4F6FA"));
        private static readonly IBrush PageGroupBack = new SolidColorBrush(Color.Parse("#F8FAFD"));
        private static readonly IBrush PageTotalBack = new SolidColorBrush(Color.Parse("#EEF2FF"));
        private static readonly IBrush PageHover = new SolidColorBrush(Color.Parse("#EAF2FE"));
        private static readonly IBrush PageMuted = new SolidColorBrush(Color.Parse("#64748B"));
        private static readonly IBrush PageTitle = new SolidColorBrush(Color.Parse("#1E3A8A"));

    /// <summary>
    /// Numeric columns whose sign carries meaning (balances, profit, variance) are coloured by it;
    /// plain amounts and quantities are not.
    /// </summary>
    private static bool IsSignedColumn(ReportColumn column) =>
        column.Kind == ColumnKind.Balance
        || column.Header.Contains("profit", System.StringComparison.OrdinalIgnoreCase)
        || column.Header.Contains("variance", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The grid width of a column: its own print width when set, otherwise enough for its longest
    /// text (header or cell, about 7.5 px a character plus padding), between 60 (160 for the label
    /// column) and 420.
    /// </summary>
    private static double FitWidth(ReportTable table, ReportColumn column, int index)
    {
        // Only cells that exist in a row are measured. For example, a header "Amount" (6
        // characters) and a longest cell "1,234,567.00" (12) give 12 * 7.5 + 24 = 114 px. A
        // 10-character label column gives 99, which is raised to 160.
        if (column.Width > 0) return column.Width;
        var longest = column.Header.Length;
        foreach (var row in table.Rows)
            if (index < row.Length && row[index] is { } text && text.Length > longest)
                longest = text.Length;
        return System.Math.Clamp(longest * 7.5 + 24, index == 0 ? 160 : 60, 420);
    }

    /// <summary>
    /// Builds one page-style row. The columns argument is an Avalonia ColumnDefinitions string, and
    /// each table column is placed in the grid column with the same index.
    /// </summary>
    private Control PageRow(GenericReportViewModel vm, ReportTable table, ReportGridRow row, string columns)
    {
        var kind = row.Info.Kind;
        // Group, drilled-total and total rows are emphasised: totals are bold and the other two
        // semibold.
        var strong = kind is ReportRowKind.Group or ReportRowKind.DrilledTotal or ReportRowKind.Total;

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
        for (var i = 0; i < table.Columns.Count; i++)
        {
            var column = table.Columns[i];
            // A row with fewer cells than the table has columns shows null in the missing cells.
            var text = i < row.Cells.Length ? row.Cells[i] : null;
            // The first column shows FirstCell, except on grand-total rows, where the raw cell is
            // uppercased. Colour is chosen in this order: alert rows red, grand totals muted,
            // non-numeric or unsigned columns plain, otherwise SignBrush. The label indent grows
            // by 18 px per Level.
            var cell = new TextBlock
            {
                Text = i != 0 || kind != ReportRowKind.GrandTotal ? (i == 0 ? row.FirstCell : text) : text?.ToUpperInvariant(),
                FontWeight = kind == ReportRowKind.Total ? FontWeight.Bold : strong ? FontWeight.SemiBold : FontWeight.Normal,
                FontSize = kind == ReportRowKind.GrandTotal ? 12 : 13,
                Foreground = row.Info.Alert ? LossBrush
                    : kind == ReportRowKind.GrandTotal ? PageMuted
                    : !column.IsNumeric || !IsSignedColumn(column) ? TextBrush
                    : SignBrush.Convert(text, typeof(IBrush), null, System.Globalization.CultureInfo.CurrentCulture) as IBrush ?? TextBrush,
                TextAlignment = column.IsNumeric ? TextAlignment.Right : TextAlignment.Left,
                TextWrapping = i == 0 ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = i == 0 ? TextTrimming.None : TextTrimming.CharacterEllipsis,
                FontFeatures = column.IsNumeric ? new FontFeatureCollection { FontFeature.Parse("+tnum") } : null,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = i == 0
                    ? new Thickness(14 + row.Info.Level * 18, 6, 8, 6)
                    : new Thickness(8, 6, i == table.Columns.Count - 1 ? 14 : 8, 6),
            };
            // The tooltip carries the raw first cell, which may differ from the FirstCell text
            // shown.
            if (i == 0 && !string.IsNullOrEmpty(text))
            {
                ToolTip.SetTip(cell, text);
            }
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }

        // Kept in a local so that the hover-exit handlers can restore the row's own background.
        var background = kind switch
        {
            ReportRowKind.Group or ReportRowKind.DrilledTotal => PageGroupBack,
            ReportRowKind.Total => PageTotalBack,
            _ => Brushes.Transparent,
        };
        // Drilled-total and total rows also get a top rule, which sets them apart from the rows
        // above.
        var border = new Border
        {
            Background = background,
            BorderBrush = PageLine,
            BorderThickness = new Thickness(0, kind is ReportRowKind.DrilledTotal or ReportRowKind.Total ? 1 : 0, 0, 1),
            Child = grid,
        };

        // A SourceIndex that is negative or past RowMetadata leaves the row without metadata, so
        // it can only be opened if it is expandable.
        var ledger = row.SourceIndex >= 0 && row.SourceIndex < table.RowMetadata.Count ? table.RowMetadata[row.SourceIndex] : null;
        var isLedgerRow = ledger is { VoucherId: not null } or { LedgerId: not null } or { StockItemId: not null };
        // Expandable rows react to a single tap. Other rows need ledger, voucher or stock metadata
        // and must be neither a total nor a grand total; they open on a double tap. Both routes
        // mark the event handled and call the same view-model method.
        if (row.CanExpand)
        {
            border.Cursor = new Cursor(StandardCursorType.Hand);
            border.PointerEntered += (_, _) => border.Background = PageHover;
            border.PointerExited += (_, _) => border.Background = background;
            border.Tapped += (_, e) =>
            {
                e.Handled = true;
                vm.OnPageRowDoubleClicked(table, row);
            };
        }
        else if (isLedgerRow && !row.IsTotal && kind != ReportRowKind.GrandTotal)
        {
            border.Cursor = new Cursor(StandardCursorType.Hand);
            ToolTip.SetTip(border, "Double-click to open");
            border.PointerEntered += (_, _) => border.Background = PageHover;
            border.PointerExited += (_, _) => border.Background = background;
            border.DoubleTapped += (_, e) =>
            {
                e.Handled = true;
                vm.OnPageRowDoubleClicked(table, row);
            };
        }
        return border;
    }

    /// <summary>
    /// Rebuilds every grid column for the given table. It needs _vm to be set, and with no table or
    /// view model it leaves the grid empty.
    /// </summary>
    private void BuildGrid(ReportTable? table)
    {
        var grid = this.FindControl<ErpGrid>("ReportGrid")!;
        // Pending layout for the previous table is written out before its columns are cleared and
        // GridId changes.
        grid.FlushPendingSave();
        grid.Columns.Clear();
        grid.ItemsSource = null;
        if (table is null || _vm is null)
        {
            return;
        }

        grid.EnablePersistence = true;
        // Each report-and-table pair gets its own persisted layout. The report is identified by
        // the definition key, or by the title when there is no definition.
        grid.GridId = $"Report_v3_{_vm.Definition?.Key ?? _vm.Title}_{table.Title}";

        for (var i = 0; i < table.Columns.Count; i++)
        {
            var column = table.Columns[i];
            // Copied per iteration so that each cell template's closure captures its own column
            // index rather than the shared loop variable.
            var index = i;
            var right = column.IsNumeric;
            var first = i == 0;
            var signed = right && IsSignedColumn(column);
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = new TextBlock
                {
                    Text = (string.IsNullOrEmpty(column.Band)
                        ? column.Header
                        : column.Band + "\n" + column.Header).ToUpperInvariant(),
                    LetterSpacing = 0.5,
                    TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    TextWrapping = TextWrapping.Wrap,
                    FontWeight = FontWeight.SemiBold,
                },
                Tag = string.IsNullOrEmpty(column.Band) ? column.Header : $"{column.Band} {column.Header}",
                Width = new DataGridLength(FitWidth(table, column, i)),
                MinWidth = first ? 160 : 60,
                CanUserReorder = !first,
                CanUserSort = false,
                CellTemplate = new FuncDataTemplate<ReportGridRow>((row, _) =>
                {
                    // Each cell is bound to its row rather than filled with fixed text. The first
                    // column binds FirstCell and takes its indent from the row's Indent. Signed
                    // numeric columns also bind their foreground through SignBrush, so the colour
                    // follows the text.
                    var textBlock = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding(first ? nameof(ReportGridRow.FirstCell) : $"Cells[{index}]"),
                        HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontFeatures = right ? new FontFeatureCollection { FontFeature.Parse("+tnum") } : null,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                    };
                    if (first)
                    {
                        textBlock.Bind(MarginProperty, new Binding(nameof(ReportGridRow.Indent)));
                    }
                    if (signed)
                    {
                        textBlock.Bind(TextBlock.ForegroundProperty,
                            new Binding($"Cells[{index}]") { Converter = SignBrush });
                    }
                    return textBlock;
                }),
            });
        }

        // The label column is frozen only when there are other columns to scroll past it.
        grid.FrozenColumnCount = table.Columns.Count > 1 ? 1 : 0;
        // Columns are in place before the rows are attached, and the layout is initialised last.
        grid.ItemsSource = _vm.DisplayedRows;
        grid.InitializeLayout();
    }
}
