/*
 * Builds the canvas controls for layout elements and drives the mouse and keyboard editing of a
 * print layout. ElementView turns one LayoutElement into a sized Border, scaled by s, with a
 * type-specific preview, an outline and, for a sole selection, a resize handle tagged "resize".
 * OnElementPressed snapshots the starting geometry of the affected elements into _drag and opens
 * an undo checkpoint. OnDragMove then rewrites the model from that snapshot and moves the matching
 * views in _elementViews or _partViews directly. OnDragEnd clears _drag, releases capture and
 * drops the checkpoint if nothing changed, so a press must precede the move and release handlers
 * for them to act.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ElraTro.Desktop.App.ViewModels;
using BranoRel.Application.Features.Designer.Layouts;

namespace ElraTro.Desktop.App.Views;

public sealed partial class PrintLayoutDesignerView : UserControl
{
    /// <summary>
    /// Returns a Border sized to the element. Lines are at least 4 px and everything else at least
    /// 2 px, so a zero-width element still has a visible target to grab.
    /// </summary>
    private Border ElementView(LayoutElement el, double s, PageSetup page, bool selected, bool single)
    {
        var zm = _vm.Zoom;
        var line = el.Type == "line";
        Border border = new()
        {
            Width = Math.Max((double)el.W * s, line ? 4 : 2),
            Height = Math.Max((double)el.H * s, line ? 4 : 2),
            Background = ColorBrush(el.Background, Brushes.Transparent),
            Cursor = new Cursor(StandardCursorType.SizeAll),
            ClipToBounds = true,
        };
        Control content;
        if (line)
        {
            // A line is drawn along one axis from the origin. It counts as vertical only when it
            // is taller than wide, so a square line is drawn horizontally.
            var vertical = el.H > el.W;
            // Converts points to pixels at 96/72 and applies zoom. For example, 1.5 pt at zoom 2
            // gives 1.5 × 1.333 × 2 = 4 px, never less than 1.
            var thickness = Math.Max(1d, (double)el.LinePt * (96d / 72d) * zm);
            Line l = new()
            {
                StartPoint = new Point(0, 0),
                EndPoint = vertical ? new Point(0, Math.Max(1d, (double)el.H * s)) : new Point(Math.Max(1d, (double)el.W * s), 0),
                Stroke = ColorBrush(el.Color, Brushes.Black),
                StrokeThickness = thickness,
                StrokeDashArray = el.LineStyle switch
                {
                    "dashed" => new Avalonia.Collections.AvaloniaList<double> { 4, 2 },
                    "dotted" => new Avalonia.Collections.AvaloniaList<double> { 1, 2 },
                    _ => null,
                },
            };
            content = new Canvas { Children = { l } };
        }
        else if (el.Type == "barcode")
        {
            DockPanel panel = new();
            if (el.ShowBarcodeText)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = el.Field ?? (el.Formula is null ? el.Text ?? "barcode" : "= " + el.Formula),
                    FontSize = 9, Foreground = Brushes.Black, TextAlignment = TextAlignment.Center,
                    [DockPanel.DockProperty] = Dock.Bottom,
                });
            }

            // A repeating gradient with hard stops every 7 px draws a black bar of about 2.1 px, a
            // white gap, a thin black bar and a wider gap. It only imitates bars, and the encoded
            // value is not rendered.
            panel.Children.Add(new Border
            {
                Background = new LinearGradientBrush
                {
                    SpreadMethod = GradientSpreadMethod.Repeat,
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Absolute),
                    EndPoint = new RelativePoint(7, 0, RelativeUnit.Absolute),
                    GradientStops =
                    {
                        new GradientStop(Colors.Black, 0),
                        new GradientStop(Colors.Black, 0.3),
                        new GradientStop(Colors.White, 0.3),
                        new GradientStop(Colors.White, 0.45),
                        new GradientStop(Colors.Black, 0.45),
                        new GradientStop(Colors.Black, 0.6),
                        new GradientStop(Colors.White, 0.6),
                        new GradientStop(Colors.White, 1),
                    },
                },
            });
            content = panel;
        }
        else if (el.Type == "qrcode")
        {
            content = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#333"), 1),
                Child = new TextBlock { Text = "QR", Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 10 },
            };
        }
        else if (el.Type == "image")
        {
            // A decodable embedded image is shown scaled uniformly. Otherwise a grey placeholder
            // appears, labelled differently for the "company-logo" marker.
            var bitmap = TryImage(el.ImageData);
            content = bitmap is not null
                ? new Image { Source = bitmap, Stretch = Stretch.Uniform }
                : new Border
                {
                    Background = new SolidColorBrush(Color.Parse("#F1F3F5"), 1),
                    Child = new TextBlock { Text = el.ImageData == "company-logo" ? "Company logo" : "Picture", FontSize = 10, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                };
        }
        else if (el.Type == "box")
        {
            content = new Panel();
        }
        else
        {
            // Any other type falls through to a text preview, with size, family, colour and
            // alignment taken from the element and falling back to the page defaults.
            TextBlock text = new()
            {
                Text = CanvasText(el),
                FontSize = Math.Max(4, (double)(el.FontSizePt ?? page.FontSizePt) * (96d / 72d) * zm),
                FontFamily = new FontFamily(string.IsNullOrWhiteSpace(el.FontFamily) ? page.FontFamily : el.FontFamily),
                FontWeight = el.Bold ? FontWeight.Bold : FontWeight.Normal,
                FontStyle = el.Italic ? FontStyle.Italic : FontStyle.Normal,
                TextDecorations = el.Underline ? TextDecorations.Underline : null,
                Foreground = ColorBrush(el.Color, Brushes.Black),
                TextAlignment = el.Align switch { "center" => TextAlignment.Center, "right" => TextAlignment.Right, _ => TextAlignment.Left },
                VerticalAlignment = el.VAlign switch { "middle" => VerticalAlignment.Center, "bottom" => VerticalAlignment.Bottom, _ => VerticalAlignment.Top },
                TextWrapping = el.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                IsHitTestVisible = false, // the owning border receives pointer events
            };
            content = text;
        }

        // Lines never get a frame. A null BorderSides means all sides.
        if (!line && el.BorderPt > 0)
        {
            var t = Math.Max(1d, (double)el.BorderPt * (96d / 72d) * zm);
            var sides = (el.BorderSides ?? "all").ToLowerInvariant();
            border.BorderBrush = ColorBrush(el.BorderColor, Brushes.Black);
            // Any value other than "all" is read letter by letter. For example, "tb" gives top and
            // bottom only, and a string with none of l/t/r/b gives a zero-width frame.
            border.BorderThickness = sides == "all"
                ? new Thickness(t)
                : new Thickness(sides.Contains('l') ? t : 0, sides.Contains('t') ? t : 0, sides.Contains('r') ? t : 0, sides.Contains('b') ? t : 0);
        }

        // A Grid host so the content, the selection outline and the resize handle can layer.
        Grid box = new();
        box.Children.Add(content);
        var host = box;

        // Every element gets an outline so its bounds stay visible. Unselected elements get a
        // faint translucent blue, and selected ones get a solid, thicker blue.
        host.Children.Add(new Border
        {
            BorderBrush = selected ? new SolidColorBrush(Color.Parse("#1976D2"), 1) : new SolidColorBrush(Color.Parse("#401976D2"), 1),
            BorderThickness = new Thickness(selected ? 1.5 : 1),
            IsHitTestVisible = false,
        });

        // The handle appears only when this element is the sole selection. Its "resize" tag is
        // what OnElementPressed tests on e.Source to pick resize over move.
        if (selected && single)
        {
            Border handle = new()
            {
                Width = 9, Height = 9,
                Background = new SolidColorBrush(Color.Parse("#1976D2"), 1),
                BorderBrush = Brushes.White, BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Cursor = new Cursor(StandardCursorType.BottomRightCorner),
                Tag = "resize",
            };
            host.Children.Add(handle);
        }

        border.Child = host;
        if (el.VisibleWhen is not null)
        {
            // Conditional elements carry their condition as a tooltip, since the canvas draws them
            // unconditionally.
            ToolTip.SetTip(border, $"Prints only when {el.VisibleWhen}");
        }

        return border;
    }

    /// <summary>
    /// Returns null for anything that is not a data:image URL, including SVG data URLs. Any decode
    /// failure also returns null, which makes ElementView show its placeholder instead.
    /// </summary>
    private static Bitmap TryImage(string? dataUrl)
    {
        if (string.IsNullOrEmpty(dataUrl) || !dataUrl.StartsWith("data:image/", StringComparison.Ordinal) || dataUrl.StartsWith("data:image/svg", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            // Everything after the first comma is treated as base64. Without a comma, IndexOf
            // returns -1 and the whole string is decoded, which fails and lands in the catch.
            var comma = dataUrl.IndexOf(',');
            using MemoryStream stream = new(Convert.FromBase64String(dataUrl[(comma + 1)..]));
            return new Bitmap(stream);
        }
        catch { return null; }
    }

    private void OnElementPressed(PointerPressedEventArgs e, Border view, LayoutElementRef r)
    {
        // Only the left button starts selection or dragging. Other buttons leave the event
        // unhandled.
        if (_vm is null || e.GetCurrentPoint(view) is { Properties.IsLeftButtonPressed: false })
        {
            return;
        }

        e.Handled = true;
        Focus(); // keyboard shortcuts need the canvas to own focus
        // Ctrl or Shift toggles membership in the selection and returns before any drag state is
        // created.
        var extend = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var onHandle = e.Source is Border { Tag: "resize" };
        var inBatch = _vm.Selection.Any(x => x.Id == r.Id);

        if (extend)
        {
            _vm.Select(r, true);
            return; // the click toggles; no drag on ctrl
        }

        // Pressing an element that is already selected drags the whole selection. Pressing an
        // unselected element, or pressing the handle, acts on that element alone.
        var refs = !inBatch || onHandle ? new List<LayoutElementRef> { r } : _vm.Selection.ToList();
        // Origins are captured once. Every move event recomputes positions from these values plus
        // the total pointer offset, so snapping never accumulates rounding drift.
        var origin = new Dictionary<string, (decimal X, decimal Y, decimal W, decimal H)>();
        foreach (var sel in refs)
        {
            var el = PrintLayoutEditing.Find(_vm.Layout, sel);
            if (el is not null)
            {
                origin[sel.Id] = (el.X, el.Y, el.W, el.H);
            }
        }

        _drag = new Drag(onHandle ? "resize" : "move", e.GetPosition(this), origin, refs, r.Band, r.Part, 0);
        // Selection is replaced only for an unselected element, so grabbing one member of a batch
        // keeps the batch selected.
        if (!inBatch)
        {
            _vm.Select(r, additive: false);
        }

        // The checkpoint is taken before any change. OnDragEnd cancels it when the layout is
        // unchanged, so a plain click leaves no undo step.
        _vm.Checkpoint();
        if (_elementViews.TryGetValue(r.Id, out var captureTarget))
        {
            // Capturing the pointer on the element view keeps move and release events arriving
            // after the cursor leaves it.
            e.Pointer.Capture(captureTarget);
        }
    }

    private void OnDragMove(PointerEventArgs e)
    {
        var d = _drag;
        if (d is null || _vm is null)
        {
            return;
        }

        var now = e.GetPosition(this);
        // Offsets are measured from the press point, not from the previous event.
        var totalX = now.X - d.Start.X;
        var totalY = now.Y - d.Start.Y;
        // Movement under 3 px on both axes is ignored until the first real move. After that, Moved
        // stays set even if the pointer returns near the start.
        if (!d.Moved && Math.Abs(totalX) < 3 && Math.Abs(totalY) < 3)
        {
            return; // below the drag threshold; still a potential click
        }

        d.Moved = true;
        // Converts pixels to layout units with the current scale S. For example, 12 px at S = 4 is
        // 3 units.
        var dx = (decimal)(totalX / S);
        var dy = (decimal)(totalY / S);
        var layout = _vm.Layout;
        var grid = _vm.GridMm;

        if (d.Mode == "band")
        {
            // Band resize pulls the band's bottom edge; siblings keep their own heights.
            PrintLayoutEditing.SetBandHeight(layout, _vm.Kind, d.Band, d.Part, PrintLayoutEditing.Snap(d.OriginHeight + dy, grid > 0 ? grid : 0.5M));
            if (_partViews.TryGetValue($"{d.Band}:{d.Part}", out var canvas))
            {
                canvas.Height = Math.Max(8, (double)PrintLayoutEditing.PartHeight(layout, layout.Bands[d.Band], d.Part) * S);
            }

            return;
        }

        // The lead is the first ref. In a batch drag this is the first item of the selection,
        // which may not be the element that was clicked.
        var lead = d.Refs[0];
        if (!d.Origin.TryGetValue(lead.Id, out var o))
        {
            return;
        }

        if (d.Mode == "move")
        {
            // One snapped delta for the whole batch: the lead element snaps to the grid
            // and the others keep their exact relative positions.
            var ddx = PrintLayoutEditing.Snap(o.X + dx, grid) - o.X;
            var ddy = PrintLayoutEditing.Snap(o.Y + dy, grid) - o.Y;
            foreach (var sel in d.Refs)
            {
                var el = PrintLayoutEditing.Find(layout, sel);
                if (el is null || !d.Origin.TryGetValue(sel.Id, out var b))
                {
                    continue;
                }

                el.X = b.X + ddx;
                el.Y = b.Y + ddy;
                // The model is clamped before the view is positioned from it, so the view shows
                // the clamped position.
                PrintLayoutEditing.ClampIn(layout, _vm.Kind, sel);
                if (_elementViews.TryGetValue(sel.Id, out var view))
                {
                    // Views are repositioned in place instead of rebuilt. RaiseAll is deferred
                    // until release.
                    Canvas.SetLeft(view, (double)el.X * S);
                    Canvas.SetTop(view, (double)el.Y * S);
                }
            }

            return;
        }

        // Resize moves only the lead element (multi-select has no resize handles).
        var single = PrintLayoutEditing.Find(layout, lead);
        if (single is null)
        {
            return;
        }

        // A line only resizes along its length.
        var lockWide = single.Type == "line" && o.W >= o.H;
        if (!(single.Type == "line" && o.H > o.W))
        {
            // Width and height never drop below 1 layout unit after snapping.
            single.W = Math.Max(1, PrintLayoutEditing.Snap(o.W + dx, grid));
        }

        if (!lockWide)
        {
            single.H = Math.Max(1, PrintLayoutEditing.Snap(o.H + dy, grid));
        }

        PrintLayoutEditing.ClampIn(layout, _vm.Kind, lead);
        if (_elementViews.TryGetValue(lead.Id, out var resizeView))
        {
            resizeView.Width = Math.Max((double)single.W * S, 2);
            resizeView.Height = Math.Max((double)single.H * S, 2);
        }
    }

    private void OnDragEnd(PointerReleasedEventArgs e)
    {
        var d = _drag;
        if (d is null || _vm is null)
        {
            return;
        }

        // _drag is cleared first, so move events arriving after release do nothing.
        _drag = null;
        e.Pointer.Capture(null);
        _vm.CancelCheckpointIfUnchanged();
        if (d.Moved)
        {
            // Bindings are refreshed only after an actual drag. A click without movement skips the
            // refresh.
            _vm.RaiseAll();
        }
    }

    // Keyboard editing: arrows nudge (grid-sized, shift = 5); ctrl+Z/Y undo and redo,
    // ctrl+C/V/D clipboard, ctrl+S saves; escape clears the selection or closes.
    private void OnKey(object? sender, KeyEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            // With a selection, Escape clears it; otherwise it closes the layout.
            if (_vm.Selection.Count > 0)
            {
                _vm.ClearSelection();
            }
            else
            {
                TryClose();
            }

            e.Handled = true;
            return;
        }

        // Keys typed into editors, or pressed while no layout is open, keep their normal meaning.
        // Escape is handled before this check, so it still applies in those cases.
        var typing = !_vm.IsOpen || e.Source is TextBox or ComboBox or NumericUpDown;
        if (typing || TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox)
        {
            return; // keep text editing, the field filter and panel number entry working
        }

        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        var alt = e.KeyModifiers.HasFlag(KeyModifiers.Alt);
        // Shift gives 5. Otherwise the grid size is used only when it is above 0 and at most 1,
        // else 0.5. For example, a 5 mm grid nudges by 0.5 and a 0.25 grid by 0.25.
        var step = shift ? 5M : _vm.GridMm > 0 && _vm.GridMm <= 1 ? _vm.GridMm : 0.5M;

        switch (e.Key)
        {
            // The Alt flag is passed through to Nudge with the arrow keys.
            case Key.Left: _vm.Nudge(-step, 0, alt); break;
            case Key.Right: _vm.Nudge(step, 0, alt); break;
            case Key.Up: _vm.Nudge(0, -step, alt); break;
            case Key.Down: _vm.Nudge(0, step, alt); break;
            case Key.Delete: _vm.DeleteSelection(); break;
            case Key.Z when ctrl && !shift: _vm.Undo(); break;
            // Ctrl+Y is the Windows redo chord users reach for on a designer; keep Ctrl+Shift+Z.
            case Key.Z when ctrl && shift: _vm.Redo(); break;
            case Key.Y when ctrl: _vm.Redo(); break;
            case Key.C when ctrl: _vm.CopySelection(); break;
            case Key.V when ctrl: _vm.Paste(); break;
            case Key.D when ctrl: _vm.DuplicateSelection(); break;
            case Key.S when ctrl: SaveAsync(); break;
            // Unlisted keys return without setting Handled, so they keep their normal handling.
            default: return;
        }

        e.Handled = true;
    }

    private void FillFields()
    {
        if (_vm is null)
        {
            return;
        }

        // Rebuilding the grouped, filtered list is a large allocation pass — skip it when
        // nothing that can change the result did (opening the selection dropdown and
        // flicking other controls fire SelectionChanged too).
        var (band, part) = _vm.ActivePart;
        // The cache key combines band, part, band kind and source, search text and field count. A
        // change to any of these forces a rebuild, and an out-of-range band contributes an empty
        // segment.
        var key = $"{band}:{part}:{(band >= 0 && band < _vm.Layout.Bands.Count ? _vm.Layout.Bands[band].Kind + _vm.Layout.Bands[band].Source : string.Empty)}:{_fieldSearch.Text}:{_vm.Fields.Count}";
        if (key == _fieldsKey)
        {
            return;
        }

        _fieldsKey = key;
        // Only fields whose scope is available to the active band and part are listed.
        var scopes = PrintLayoutEditing.ScopesFor(_vm.Layout, _vm.Kind, band, part);
        var query = (_fieldSearch.Text ?? string.Empty).Trim();
        List<object> groups = new();
        // Builds one flat list in which each group's name string is followed by its fields. The
        // item source therefore mixes header strings and field objects. The search matches label
        // or key, ignoring case.
        foreach (var group in _vm.Fields.Where(f => scopes.Contains(f.Scope))
            .Where(f => query.Length == 0 || f.Label.Contains(query, StringComparison.OrdinalIgnoreCase) || f.Key.Contains(query, StringComparison.OrdinalIgnoreCase))
            .GroupBy(f => f.Group))
        {
            groups.Add(group.Key);
            groups.AddRange(group);
        }

        _fields.ItemsSource = groups;
        var scopedBand = band >= 0 && band < _vm.Layout.Bands.Count ? _vm.Layout.Bands[band] : null;
        // The hint for adding a field as a column appears only for the body part of a detail band.
        _fieldHint.Text = scopedBand?.Kind == "detail" && part == LayoutBandPart.Body
            ? "Click a field to add it as a new column (with its title)."
            : "Fields for the selected band. Select a Detail band for item / line fields.";
    }
}
