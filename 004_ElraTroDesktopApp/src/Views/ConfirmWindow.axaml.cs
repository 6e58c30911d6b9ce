/*
 * Shows a modal confirm or message dialog over the window that hosts a given control and reports
 * whether the user confirmed. When no hosting Window is found it returns false without showing
 * anything. Passing "OK" as the button text hides Back and makes a one-button message box that
 * yields false.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Views;

// Custom styled confirm/message dialog.
public static class ConfirmWindow
{
    public static async Task<bool> AskAsync(Control? from, string title, string message, string yes)
    {
        if (from is null || TopLevel.GetTopLevel(from) is not Window owner) return false;
        var ok = false;
        var win = new Window { Title = title, Width = 520, SizeToContent = SizeToContent.Height, MaxHeight = 640,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false };
        var only = yes == "OK";
        // Styling example: "Delete invoice" matches "delete" in any case and gets "danger";
        // "Empty" matches only with that exact casing.
        var yesBtn = new Button { Content = yes, IsDefault = true }; yesBtn.Classes.Add(only ? "primary" : (yes.Contains("delete", System.StringComparison.OrdinalIgnoreCase) || yes.Contains("Empty")) ? "danger" : "primary");
        var back = new Button { Content = "Back", IsCancel = true, IsVisible = !only }; back.Classes.Add("secondary");
        // The result stays false when closing via Back, Escape or the title bar.
        yesBtn.Click += (_, _) => { ok = !only; win.Close(); };
        back.Click += (_, _) => win.Close();
        win.KeyDown += (_, e) => { if (e.Key == Key.Escape) win.Close(); };
        win.Content = new StackPanel { Margin = new Avalonia.Thickness(18), Spacing = 14, Children =
        {
            new ScrollViewer { MaxHeight = 520, Content = new SelectableTextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap } },
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { back, yesBtn } }
        } };
        // Waiting for the dialog to close guarantees ok holds its final value before it is
        // returned.
        await win.ShowDialog(owner);
        return ok;
    }
}
