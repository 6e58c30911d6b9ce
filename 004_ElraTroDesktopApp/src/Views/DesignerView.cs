using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace ElraTro.Desktop.App.Views;

/// <summary>Small layout pieces shared by the designer's dialogs.</summary>
internal static class DesignerView
{
    /// <summary>A control with its caption above it.</summary>
    public static Control Captioned(string caption, Control control) => new StackPanel
    {
        Spacing = 2,
        Margin = new Thickness(0, 0, 8, 6),
        Children = { new TextBlock { Text = caption, FontSize = 11 }, control },
    };

    /// <summary>The dialog's buttons, right-aligned in one row.</summary>
    public static Control ButtonRow(params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var b in buttons) row.Children.Add(b);
        return row;
    }
}
