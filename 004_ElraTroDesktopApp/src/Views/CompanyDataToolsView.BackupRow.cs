using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views;

/// <summary>The per-company tools for safeguarding data and managing its backups.</summary>
public partial class CompanyDataToolsView : UserControl
{
    /// <summary>One row of the backup list: what, when, where, size and path, with the check and
    /// open actions and the outcome of the last check underneath.</summary>
    private Grid BuildBackupRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("130,170,150,70,*,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 3, 0, 3),
        };

        var title = Cell(0, "Day", "Ink");
        title.FontWeight = FontWeight.SemiBold;
        row.Children.Add(title);
        row.Children.Add(Cell(1, "Taken", "InkSoft"));
        row.Children.Add(Cell(2, "LastTransaction", "InkSoft"));
        row.Children.Add(Cell(3, "Size", "InkSoft"));
        var path = Cell(4, "Slot.Folder", "InkSoft");
        path.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(path);

        var check = RowButton(5, "Check", "CheckDailySlotCommand");
        check.Margin = new Thickness(0, 0, 4, 0);
        ToolTip.SetTip(check, "Check it can be restored: reads it to the end against its checksum and compares the pendrive / Google Drive copies");
        row.Children.Add(check);
        row.Children.Add(RowButton(6, "Open", "OpenDailyFolderCommand"));

        // Both messages share the second grid row and the same CheckResult text; only the colour
        // differs, so the two visibility flags should not be true together.
        row.Children.Add(CheckMessage("CheckGood", "MoneyDeep"));
        row.Children.Add(CheckMessage("CheckBad", "Danger"));
        return row;
    }

    private TextBlock Cell(int column, string path, string brushKey)
    {
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = this.FindResource(brushKey) as IBrush,
        };
        Grid.SetColumn(text, column);
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static Button RowButton(int column, string content, string commandPath)
    {
        var button = new Button { Content = content };
        button.Classes.Add("ghost");
        Grid.SetColumn(button, column);
        // The buttons are hidden while Exists is false.
        button.Bind(Visual.IsVisibleProperty, new Binding("Exists"));
        // The command lives on the list's view model, not on the row item, so the binding climbs
        // to the enclosing ItemsControl and reads its DataContext; a plain path would resolve
        // against the backup row and find nothing.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandPath)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        // An empty binding passes the row's own item, so the command knows which backup to check
        // or open.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    private TextBlock CheckMessage(string visiblePath, string brushKey)
    {
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 2),
            Foreground = this.FindResource(brushKey) as IBrush,
        };
        Grid.SetRow(text, 1);
        // Spans all seven columns so a long message wraps across the full row width instead of
        // squeezing into the first column.
        Grid.SetColumnSpan(text, 7);
        text.Bind(TextBlock.TextProperty, new Binding("CheckResult"));
        text.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        return text;
    }
}
