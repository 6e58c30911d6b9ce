using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace ElraTro.Desktop.App.Views;

/// <summary>Command palette: type a module's name and press Enter to open it.</summary>
public sealed class CommandPaletteWindow : Window
{
    /// <summary>Raised with the module name typed when Enter is pressed.</summary>
    public event Action<string>? ModuleSelected;

    public CommandPaletteWindow()
    {
        Title = "Command Palette";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var box = new TextBox { Watermark = "Go to module…", Margin = new Avalonia.Thickness(12) };
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || string.IsNullOrWhiteSpace(box.Text)) return;
            e.Handled = true;
            ModuleSelected?.Invoke(box.Text.Trim());
            Close();
        };
        Content = box;
        DialogWindows.Standard(this);
        Opened += (_, _) => box.Focus();
    }
}
