using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Threading;
using System.Linq;

namespace ElraTro.Desktop.SyncCenter.Views;

/// <summary>
/// Custom Sync Center toast: title + body, bottom-right, borderless window
/// (no OS title bar), auto-dismiss after 10s, click opens Sync Center.
/// </summary>
public partial class ToastWindow : Window
{
    public event System.Action? Clicked;

    public ToastWindow() : this(string.Empty, string.Empty) { }

    public ToastWindow(string title, string body)
    {
        InitializeComponent();
        this.FindControl<TextBlock>("TitleText")!.Text = title;
        this.FindControl<TextBlock>("BodyText")!.Text = body;

        // Any press raises Clicked before closing, so subscribers run while the window is still
        // open.
        PointerPressed += (_, _) => { Clicked?.Invoke(); Close(); };
        // Bounds is only known once the window is open and sized to its content, so placement
        // waits for Opened.
        Opened += (_, _) => Place();

        // Close also runs if the toast was already closed by a click.
        DispatcherTimer.RunOnce(Close, TimeSpan.FromSeconds(10));
    }

    // Position the window manually once it is open: pixels = width * scale factor.
    private void Place()
    {
        // With no primary screen the first listed one is used; with none at all the toast stays
        // where the platform put it.
        var screen = Screens.Primary ?? Screens.All.FirstOrDefault();
        if (screen is null) return;
        var work = screen.WorkingArea;
        double scale = screen.Scaling;
        int w = (int)(Bounds.Width * scale);
        int h = (int)(Bounds.Height * scale);
        // WorkingArea and Position are in physical pixels while Bounds is in device-independent
        // units, so the size is scaled first. At scale 1.5 a 380-wide toast takes 570 pixels, and
        // the window sits 16 pixels in from the right and bottom edges.
        Position = new PixelPoint(work.Right - w - 16, work.Bottom - h - 16);
    }
}
