using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ElraTro.Desktop.App.Controls;

/// <summary>
/// Draws a one-dimensional barcode — a row of modules — as filled bars.
///
/// Each run of dark modules is drawn as one black rectangle at full height; the
/// control's width is divided evenly among the modules. The control knows bars,
/// not any particular symbology.
/// </summary>
public sealed class BarcodeBars : Control
{
    /// <summary>The module pattern to draw: <c>true</c> = a dark bar.</summary>
    public static readonly StyledProperty<bool[]?> ModulesProperty =
        AvaloniaProperty.Register<BarcodeBars, bool[]?>(nameof(Modules));

    static BarcodeBars()
    {
        // Without this, setting a new pattern would not redraw the bars.
        AffectsRender<BarcodeBars>(ModulesProperty);
    }

    public bool[]? Modules
    {
        get => GetValue(ModulesProperty);
        set => SetValue(ModulesProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var m = Modules;
        // An empty pattern or a collapsed control draws nothing, and this also avoids dividing by
        // a zero length.
        if (m is null || m.Length == 0 || Bounds.Width <= 0 || Bounds.Height <= 0) return;

        // Every module gets an equal share of the control's width; adjacent dark
        // modules are merged into a single bar.
        var unit = Bounds.Width / m.Length;
        // The inner while leaves i on the last dark module of a run, so the loop's i++ resumes
        // after that run.
        for (var i = 0; i < m.Length; i++)
        {
            if (!m[i]) continue;
            var start = i;
            while (i + 1 < m.Length && m[i + 1]) i++;
            // For example, 10 modules across 200 gives a unit of 20, and dark modules 2 to 4
            // become one rectangle at x 40 with width 60.
            context.FillRectangle(Brushes.Black,
                new Rect(start * unit, 0, (i - start + 1) * unit, Bounds.Height));
        }
    }
}
