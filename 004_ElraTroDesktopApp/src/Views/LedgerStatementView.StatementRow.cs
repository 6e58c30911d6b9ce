/*
 * Builds in code, not markup, the visual template for one row of a ledger statement, with every
 * cell bound to a property of the row's data context. BuildStatementRow puts a nine-column grid
 * inside a bordered row. Entry rows show date, document and description in columns 0 to 2. Summary
 * rows show one label spanning those same columns instead. Visibility bindings on IsEntry and
 * IsSummary decide which set appears. The helpers create styled text blocks, each placed in a
 * given column.
 */
namespace ElraTro.Desktop.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ElraTro.Desktop.App.ViewModels;

public partial class LedgerStatementView : UserControl
{
    private static Control BuildStatementRow()
    {
        var row = new Border();
        row.Classes.Add("rRow");
        // The "closing" style class follows the bound IsClosing value, so closing-row styles apply
        // only while it is true.
        row.BindClass("closing", new Binding("IsClosing"), null);
        row.Padding = new Thickness(0, 6, 0, 6);

        // Widths are date 120, document 160, description taking the rest, debit and credit 140
        // each, three Auto due columns, and balance 180.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("120,160,*,140,140,Auto,Auto,Auto,180")
        };
        row.Child = grid;

        var date = new TextBlock();
        date.Classes.Add("rTd");
        date.Bind(TextBlock.TextProperty, new Binding("DateText"));
        date.Bind(Visual.IsVisibleProperty, new Binding("IsEntry"));
        grid.Children.Add(date);

        var document = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 14, 0)
        };
        Grid.SetColumn(document, 1);
        document.Bind(Visual.IsVisibleProperty, new Binding("IsEntry"));
        // The reference sits above a smaller document-type line, and both trim with an ellipsis
        // rather than wrap.
        document.Children.Add(PrimaryLine("Reference"));
        document.Children.Add(SecondaryLine("DocumentType"));
        grid.Children.Add(document);

        var description = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 14, 0)
        };
        Grid.SetColumn(description, 2);
        description.Bind(Visual.IsVisibleProperty, new Binding("IsEntry"));
        description.Children.Add(PrimaryLine("Description"));
        var note = SecondaryLine("Note");
        // The note line collapses when HasNote is false, so an entry without a note shows only its
        // description.
        note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        description.Children.Add(note);
        grid.Children.Add(description);

        var label = new TextBlock();
        // Spanning three columns lays the label over the date, document and description cells,
        // which are hidden by IsEntry while the label is shown by IsSummary.
        Grid.SetColumnSpan(label, 3);
        label.Classes.Add("rTd");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.FontWeightProperty, new Binding("RowFontWeight"));
        // Muted summary labels become italic and take a muted colour through the shared
        // converters.
        label.Bind(TextBlock.FontStyleProperty, new Binding("IsMuted") { Converter = UiConverters.BoolToItalic });
        label.Bind(TextBlock.ForegroundProperty, new Binding("IsMuted") { Converter = UiConverters.MutedWhenTrue });
        label.Bind(Visual.IsVisibleProperty, new Binding("IsSummary"));
        grid.Children.Add(label);

        grid.Children.Add(AmountCell(3, "DebitText"));
        grid.Children.Add(AmountCell(4, "CreditText"));

        grid.Children.Add(DueCell(5, "DocumentDateText", 96));
        grid.Children.Add(DueCell(6, "DueDateText", 110));
        grid.Children.Add(DueCell(7, "DaysOverdueText", 56));

        var balance = AmountCell(8, "BalanceText");
        // The balance shares RowFontWeight with the label, so a summary row's weight also applies
        // to its balance.
        balance.Bind(TextBlock.FontWeightProperty, new Binding("RowFontWeight"));
        grid.Children.Add(balance);

        return row;
    }

    private static TextBlock PrimaryLine(string path)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        text.FontSize = 13.5;
        text.Foreground = new ImmutableSolidColorBrush(0xFF212121);
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        return text;
    }

    private static TextBlock SecondaryLine(string path)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        text.FontSize = 12;
        // Secondary lines are smaller and lighter than primary lines.
        text.Foreground = new ImmutableSolidColorBrush(0xFF757575);
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        return text;
    }

    private static TextBlock AmountCell(int column, string path)
    {
        var text = new TextBlock();
        Grid.SetColumn(text, column);
        text.Classes.Add("rTd");
        text.Classes.Add("num");
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static TextBlock DueCell(int column, string path, double width)
    {
        var text = new TextBlock();
        Grid.SetColumn(text, column);
        text.Classes.Add("rTd");
        text.Bind(TextBlock.TextProperty, new Binding(path));
        text.TextAlignment = TextAlignment.Right;
        // The fixed width sizes the Auto column, because an Auto column takes its width from its
        // content.
        text.Width = width;
        // (The statement view model has no due-columns switch, so these columns are not bound to
        // one.)
        return text;
    }
}
