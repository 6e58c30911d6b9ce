using Avalonia.Controls;

namespace ElraTro.Desktop.App.Views;

public sealed partial class PrintLayoutDesignerView
{
    /// <summary>The search box filling the row, with its button docked right.</summary>
    private static Control CreateSearchRow(TextBox search, Button find)
    {
        var row = new DockPanel();
        DockPanel.SetDock(find, Dock.Right);
        find.Margin = new Avalonia.Thickness(6, 0, 0, 0);
        row.Children.Add(find);
        row.Children.Add(search);
        return row;
    }
}
