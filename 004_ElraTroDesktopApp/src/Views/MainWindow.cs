/*
 * Builds controls for the main window: two factories that each return a new view instance, and a
 * two-column template row that pairs a keyboard gesture, framed as a keycap, with the action text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace ElraTro.Desktop.App.Views;

public partial class MainWindow : Window
{
    private static Control CreateGroupReportsView() => new GroupReportsView();

    private static Control CreateGroupPaymentApprovalsView() => new GroupPaymentApprovalsView();

    private static Control CreateShortcutRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,*"),
            Margin = new Thickness(0, 3, 0, 3)
        };

        var key = new TextBlock();
        // Bound by name against the row's data context, a ShortcutInfo with Gesture and Action.
        key.Bind(TextBlock.TextProperty, new Binding("Gesture"));

        // The border hugs the gesture text at the left of the fixed 140-wide first column, and the
        // "keycap" class lets styles target it.
        var keycap = new Border { HorizontalAlignment = HorizontalAlignment.Left, Child = key };
        keycap.Classes.Add("keycap");
        row.Children.Add(keycap);

        // Column 1 takes the remaining width; vertical centring keeps the label level with the
        // taller keycap border.
        var label = new TextBlock();
        Grid.SetColumn(label, 1);
        label.Bind(TextBlock.TextProperty, new Binding("Action"));
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);

        return row;
    }
}
