using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform;
using ElraTro.Desktop.Core.Layout;
using System;

namespace ElraTro.Desktop.App.Infrastructure;

/// <summary>
/// Helper: keeps every window's OPENING size inside the screen's working area, without
/// touching each window's code. It uses <c>Window.WindowOpenedEvent.AddClassHandler</c>
/// and uses the (pure) <see cref="ScreenFit.Fit"/> math for the calculation. Windows that
/// already fit on screen, and maximized (forced-size) windows, are left untouched.
/// </summary>
public static class ScreenFitGuard
{
    public static void Install()
    {
        Window.WindowOpenedEvent.AddClassHandler<Window>(static (w, _) => Fit(w), RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private static void Fit(Window w)
    {
        // Maximized, minimized and full-screen windows keep the size their state forces.
        if (w.WindowState != WindowState.Normal)
        {
            return;
        }

        var screen = w.Screens.ScreenFromWindow(w) ?? w.Screens.Primary;
        if (screen is null)
        {
            return;
        }

        // Avalonia: the screen's PixelRect is physical → convert to DIPs via Scaling.
        var scale = screen.Scaling <= 0 ? 1.0 : screen.Scaling;
        var wa = screen.WorkingArea;
        var work = new ScreenFit.Box(wa.X / scale, wa.Y / scale, wa.Width / scale, wa.Height / scale);

        // ClientSize is already in DIPs. Only the pixel Position needs scaling.
        var current = new ScreenFit.Box(
            w.Position.X / scale,
            w.Position.Y / scale,
            w.ClientSize.Width,
            w.ClientSize.Height);

        var minW = double.IsNaN(w.MinWidth) ? 0.0 : w.MinWidth;
        var minH = double.IsNaN(w.MinHeight) ? 0.0 : w.MinHeight;

        var fitted = ScreenFit.Fit(current, work, minW, minH);
        // Record equality: a window that already fits is left exactly as it was.
        if (fitted == current)
        {
            return;
        }

        // Only touch a dimension that actually overflowed.
        if (fitted.Width < current.Width)
        {
            w.Width = fitted.Width;
            // Caps later resizing at the working area too, while keeping any tighter existing
            // maximum.
            w.MaxWidth = Math.Min(double.IsNaN(w.MaxWidth) ? double.PositiveInfinity : w.MaxWidth, work.Width);
        }

        if (fitted.Height < current.Height)
        {
            w.Height = fitted.Height;
            w.MaxHeight = Math.Min(double.IsNaN(w.MaxHeight) ? double.PositiveInfinity : w.MaxHeight, work.Height);
        }

        // Avalonia asserts that Width ≥ MinWidth — lower the minimum if needed.
        if (w.MinWidth > fitted.Width)
        {
            w.MinWidth = fitted.Width;
        }

        if (w.MinHeight > fitted.Height)
        {
            w.MinHeight = fitted.Height;
        }

        // Converts back to physical pixels, for example X 100 DIP at scale 1.5 gives pixel 150.
        w.Position = new PixelPoint(
            (int)Math.Round(fitted.X * scale),
            (int)Math.Round(fitted.Y * scale));
    }
}
