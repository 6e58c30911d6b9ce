using System;

namespace ElraTro.Desktop.Core.Layout;

/// <summary>
/// Keeps a requested window inside the working area it was offered, 
/// shrinking one whose size no longer fits and moving one that has drifted off a monitor.
/// </summary>
/// <remarks>
/// A missing or empty work area leaves the window as requested.
/// </remarks>
public static class ScreenFit
{
    /// <summary>
    /// The share of a work area's width or height a window that does not fit is given.
    /// </summary>
    public const double Share = 0.96;

    /// <summary>
    /// The geometry a requested window should be shown with: its size shrunk until it
    /// fits <paramref name="area"/>, and its position kept inside that area. A window
    /// shrunk on an axis is centred on it. A minimum size is honoured as far as the
    /// area has room for it.
    /// </summary>
    public static Box Fit(Box window, Box area, double minWidth = 0, double minHeight = 0)
    {
        double Size(double size, double room, double min)
        {
            // A size up to 96% of the room is kept. For example, with room 1000, a window of 960
            // or less is unchanged.
            if (size <= room * Share) return size;
            // A minimum is kept where the room allows it, but never less than the share.
            return Math.Max(Math.Min(min, room), room * Share);
        }
        // A zero or negative work area returns the window unchanged.
        if (area.Width <= 0 || area.Height <= 0) return window;
        var width = Size(window.Width, area.Width, minWidth);
        var height = Size(window.Height, area.Height, minHeight);
        // Max stops the upper bound falling below the area's left edge when the window is wider
        // than the area.
        var x = Math.Clamp(window.X, area.X, Math.Max(area.X, area.Right - width));
        var y = Math.Clamp(window.Y, area.Y, Math.Max(area.Y, area.Bottom - height));
        if (width < window.Width)
            x = area.X + (area.Width - width) / 2;
        if (height < window.Height)
            y = area.Y + (area.Height - height) / 2;
        return new Box(x, y, width, height);
    }

    /// <summary>What a desktop renderer allocates a requested window, in pixels.</summary>
    public readonly record struct Box(double X, double Y, double Width, double Height)
    {
        public double Right => X + Width;
        public double Bottom => Y + Height;
    }
}
