/*
 * Keeps the designer's toolbar and design surface in step with a PrintLayoutDesignerViewModel.
 * Attach subscribes to the view model's events. OnVmProperty and Refresh copy its scalar state
 * (name, flags, zoom, status) into the toolbar. LayoutChanged triggers RenderPaper, which throws
 * away every drawn control and builds one Part per band, adding a column-titles part ahead of each
 * detail body. Each part is a clickable strip, a canvas with the elements placed at millimetre
 * positions times the scale S, and, outside label bands, a handle that starts a "band" drag.
 * CanvasText and Resolve decide the text drawn inside each element block.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElraTro.Desktop.App.ViewModels;
using BranoRel.Application.Features.Designer.Layouts;

namespace ElraTro.Desktop.App.Views;

/// <summary>
/// The layout editor: the sheet with a band for every section and its
/// elements where they sit, for print layouts and labels alike.
/// </summary>
public sealed partial class PrintLayoutDesignerView : UserControl
{
    #region ViewModel

    /// <summary>
    /// Drops the handlers on the previous view model before hooking the new one, so a replaced view
    /// model no longer drives this view; passing null only detaches.
    /// </summary>
    private void Attach(PrintLayoutDesignerViewModel? vm)
    {
        if (_vm is not null)
        {
            _vm.LayoutChanged -= RenderPaper;
            _vm.SelectionChanged -= RenderProps;
            _vm.PropertyChanged -= OnVmProperty;
        }

        // _vm is assigned before the null test, so after a null Attach, Refresh and RenderPaper
        // both return early.
        _vm = vm;
        if (vm is null)
        {
            return;
        }

        vm.LayoutChanged += RenderPaper;
        vm.SelectionChanged += RenderProps;
        vm.PropertyChanged += OnVmProperty;

        _layouts.ItemsSource = vm.Layouts;
        Refresh();
    }

    /// <summary>
    /// Only these names reach Refresh; changes to the layout's content or the selection arrive
    /// through LayoutChanged and SelectionChanged instead.
    /// </summary>
    private void OnVmProperty(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(PrintLayoutDesignerViewModel.LayoutName)
                or nameof(PrintLayoutDesignerViewModel.IsActive)
                or nameof(PrintLayoutDesignerViewModel.IsOpen)
                or nameof(PrintLayoutDesignerViewModel.IsBusy)
                or nameof(PrintLayoutDesignerViewModel.StatusMessage)
                or nameof(PrintLayoutDesignerViewModel.ErrorMessage)
                or nameof(PrintLayoutDesignerViewModel.CanUndo)
                or nameof(PrintLayoutDesignerViewModel.CanRedo)
                or nameof(PrintLayoutDesignerViewModel.IsDirty)
                or nameof(PrintLayoutDesignerViewModel.Zoom):
                Refresh();
                break;
        }
    }

    private void Refresh()
    {
        if (_vm is null)
        {
            return;
        }

        // _loadingName is true only while the name box and the active check are written from the
        // view model, so code reading the flag can tell these writes apart from user edits.
        _loadingName = true;
        if (_name.Text != _vm.LayoutName)
        {
            _name.Text = _vm.LayoutName;
        }
        _active.IsChecked = _vm.IsActive;
        _loadingName = false;

        _editor.IsVisible = _vm.IsOpen;
        _welcome.IsVisible = !_vm.IsOpen;
        _title.Text = _vm.Title;
        _profilesCaption.Text = _vm.IsLabel ? "LABEL PROFILES (saved labels)" : "PRINT PROFILES (saved layouts)";

        _undo.IsEnabled = _vm.CanUndo;
        _redo.IsEnabled = _vm.CanRedo;
        // A dirty design always shows "💾 Save *"; a clean one shows "✔ Saved" if it was saved
        // before and plain "💾 Save" if it is new.
        _save.Content = _vm.IsSaved
            ? _vm.IsDirty ? "💾 Save *" : "✔ Saved"
            : _vm.IsDirty ? "💾 Save *" : "💾 Save";
        _saveCopy.IsEnabled = _vm.IsOpen;
        // a plain Save of an unchanged design has nothing to write
        _save.IsEnabled = !_vm.IsBusy && (!_vm.IsSaved || _vm.IsDirty);
        ToolTip.SetTip(_save, _vm.IsSaved
            ? "Save the changes into this layout - it asks first, and the old version is kept in the profiles folder's Previous versions (Ctrl+S)"
            : "Save this new layout (Ctrl+S)");

        // refill the templates when their count changed
        if (_samples.ItemCount != _vm.Templates.Count)
        {
            _samples.ItemsSource = _vm.Templates.ToList();
        }

        // Zoom is a factor, so 1.25 reads "125%"; a midpoint such as 75.5 rounds up to 76.
        _zoomText.Text = $"{Math.Round(_vm.Zoom * 100, MidpointRounding.AwayFromZero)}%";
        // A page height of 0 is a continuous roll, so an 80 mm roll reads "80 x roll mm"; labels
        // show the single label's size and how many sit across.
        _pageBtn.Content = _vm.IsLabel
            ? $"Label {_vm.Layout.Page.LabelWidthMm:0.#} x {_vm.Layout.Page.LabelHeightMm:0.#} mm, {_vm.Layout.Page.Across} across"
            : $"{_vm.Layout.Page.WidthMm:0.#} x {(_vm.Layout.Page.HeightMm == 0 ? "roll" : _vm.Layout.Page.HeightMm.ToString("0.#", Inv))} mm";

        // An error message wins over a status message, which wins over the busy text; only an
        // error turns the text red.
        _status.Text = _vm.ErrorMessage ?? _vm.StatusMessage ?? (_vm.IsBusy ? "Working…" : string.Empty);
        _status.Foreground = _vm.ErrorMessage is null
            ? new SolidColorBrush(Color.Parse("#344054"))
            : new SolidColorBrush(Color.Parse("#B42318"));

        // The list is re-selected only when its current pick is not the open layout's id, so an
        // already correct selection is left alone.
        if (_layouts.SelectedItem is not PrintLayoutSummaryDto pick || pick.Id != _vm.LayoutId)
        {
            _layouts.SelectedItem = _vm.Summary;
        }
    }

    /// <summary>
    /// Moves one rung up or down a fixed zoom ladder. A zoom that is not exactly on the ladder
    /// restarts from 100% (index 2), so 0.9 with step -1 gives 0.75. Both ends clamp, so 3.0 with
    /// step +1 stays at 3.0.
    /// </summary>
    private void SetZoom(int step)
    {
        if (_vm is null)
        {
            return;
        }

        double[] steps = [0.5, 0.75, 1.0, 1.25, 1.5, 2.0, 3.0];
        int at = Array.IndexOf(steps, _vm.Zoom);
        if (at < 0)
        {
            at = 2;
        }
        _vm.Zoom = steps[Math.Clamp(at + step, 0, steps.Length - 1)];
        // Setting Zoom only reaches Refresh through OnVmProperty, so the paper must be rebuilt
        // here to draw at the new scale.
        RenderPaper();
    }

    #endregion

    #region The design surface

    /// <summary>
    /// Paint the sheet: the bands in order, a detail band's column titles
    /// ahead of its body.
    /// </summary>
    private void RenderPaper()
    {
        // Both lookup tables and the paper are emptied first, so no entry for a removed element or
        // part survives a redraw; Refresh and FillFields still run when nothing is open.
        _elementViews.Clear();
        _partViews.Clear();
        _paper.Children.Clear();
        Refresh();
        FillFields();

        if (_vm is null || !_vm.IsOpen)
        {
            return;
        }

        var layout = _vm.Layout;
        // Every millimetre value below is multiplied by s to give its size on screen.
        double s = S;
        // the page's margins show as the frame's padding (none on a label)
        double mx = _vm.IsLabel ? 0 : (double)layout.Page.MarginLeftMm * s;
        // The top margin shown is capped at 15 mm, so a 20 mm margin draws as 15 mm. Thickness(mx,
        // my) puts the left margin on both sides and the top margin on top and bottom.
        double my = _vm.IsLabel ? 0 : (double)Math.Min(layout.Page.MarginTopMm, 15) * s;
        _paperFrame.Padding = new Avalonia.Thickness(mx, my);

        // a detail band's column titles go above its body
        for (int i = 0; i < layout.Bands.Count; i++)
        {
            // Parts are added in band order; only a detail band gets the extra header part, drawn
            // ahead of its body.
            if (layout.Bands[i].Kind == "detail")
            {
                _paper.Children.Add(Part(i, LayoutBandPart.Header));
            }
            _paper.Children.Add(Part(i, LayoutBandPart.Body));
        }
    }

    /// <summary>
    /// A header part always gets the column-titles caption whatever its kind. An unknown kind reads
    /// "Label" and an unknown detail source reads "Item lines".
    /// </summary>
    private static string BandTitle(LayoutBand b, LayoutBandPart part)
    {
        if (part == LayoutBandPart.Header)
        {
            return "Column titles (repeat on every page)";
        }

        return b.Kind switch
        {
            "pageHeader" => "Page Header (every page)",
            "header" => "Header (once, at the top)",
            "detail" => "Detail (one row per record) - " + b.Source switch
            {
                "ledgers" => "Ledger lines",
                "hsn" => "HSN / tax summary",
                "taxrates" => "Rate-wise tax",
                "tenders" => "Payments",
                _ => "Item lines",
            },
            "footer" => "Footer (once, after the rows)",
            "pageFooter" => "Page Footer (every page)",
            _ => "Label",
        };
    }

    /// <summary>
    /// One part of a band: its strip (section name and height) and the canvas
    /// its elements sit on, placed by their X/Y.
    /// </summary>
    private Control Part(int bandIndex, LayoutBandPart part)
    {
        // Called only from RenderPaper after its null and open checks, so _vm is set here.
        var vm = _vm!;
        var layout = vm.Layout;
        var b = layout.Bands[bandIndex];
        double s = S;
        // unitHeight stays in millimetres for the caption and is scaled later; width is already in
        // screen units.
        double unitHeight = (double)PrintLayoutEditing.PartHeight(layout, b, part);
        double width = (double)PrintLayoutEditing.ContentWidth(layout, vm.Kind) * s;
        // Tuple equality: the part is active only when both its band index and its part match the
        // view model's active part.
        bool active = vm.ActivePart == (bandIndex, part);

        // the strip: click to select
        var strip = new Border
        {
            Background = active ? new SolidColorBrush(Color.Parse("#1976D2")) :
                new SolidColorBrush(Color.Parse(part == LayoutBandPart.Header ? "#EEF2F7" : "#F3F4F6")),
            BorderBrush = new SolidColorBrush(Color.Parse("#D0D5DD")),
            BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
            Padding = new Avalonia.Thickness(6, 2),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The height text is added first and docked right, so the title, as the last child, fills
        // the remaining space.
        var stripRow = new DockPanel();
        stripRow.Children.Add(new TextBlock
        {
            Text = $"{unitHeight:0.##} mm" +
                (b.VisibleWhen is not null && part == LayoutBandPart.Body ? " - conditional" : string.Empty),
            FontSize = 11,
            Foreground = active ? Brushes.White : Muted,
            [DockPanel.DockProperty] = Dock.Right
        });
        stripRow.Children.Add(new TextBlock
        {
            Text = BandTitle(b, part),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = active ? Brushes.White : Muted
        });
        strip.Child = stripRow;
        // Marking the press handled keeps it from bubbling to the containers above.
        strip.PointerPressed += (_, e) =>
        {
            // select, and give this control the focus for the keyboard
            vm.SelectPart(bandIndex, part);
            Focus();
            e.Handled = true;
        };

        // the canvas the section's controls are placed on
        var canvas = new Canvas
        {
            Width = width,
            Height = Math.Max(unitHeight * s, part == LayoutBandPart.Header ? 6 : 8),
            Background = b.ZebraRows && b.Kind == "detail" && part == LayoutBandPart.Body
                ? new SolidColorBrush(Color.Parse("#FAFAFA"))
                : Brushes.White,
            // a control sticking out a side / bottom is not cut off at the section
            ClipToBounds = false
        };
        // GridMm 1 gives a 5 mm step, while GridMm 2 keeps a 2 mm step.
        if (vm.ShowGrid && vm.GridMm > 0)
        {
            // a fine grid draws every fifth line, or the lines run together
            DrawGrid(canvas, width, canvas.Height, (double)vm.GridMm * s * (vm.GridMm < 2 ? 5 : 1));
        }

        // a click on the empty canvas selects the section
        canvas.PointerPressed += (_, e) =>
        {
            // Only a press on the bare canvas, or on a line tagged "grid", selects the part;
            // presses on element views are left to OnElementPressed.
            if (ReferenceEquals(e.Source, canvas) || (e.Source is Line l && l.Tag as string == "grid"))
            {
                vm.SelectPart(bandIndex, part);
                Focus();
                e.Handled = true;
            }
        };
        // The key joins band index and part, for example "2:Body".
        _partViews[$"{bandIndex}:{part}"] = canvas;

        // Selected ids go into a set for a quick per-element test; the last ElementView argument
        // is true only when exactly one element is selected.
        var selectedIds = vm.Selection.Select(r => r.Id).ToHashSet();
        foreach (var el in PrintLayoutEditing.ElementsOf(b, part))
        {
            var view = ElementView(el, s, layout.Page, selectedIds.Contains(el.Id), vm.Selection.Count == 1);
            Canvas.SetLeft(view, (double)el.X * s);
            Canvas.SetTop(view, (double)el.Y * s);

            // The reference is built per element, so each press handler carries its own band, part
            // and id.
            var pressRef = new LayoutElementRef(bandIndex, part, el.Id);
            view.PointerPressed += (_, e) => OnElementPressed(e, view, pressRef);
            view.PointerMoved += (_, e) => OnDragMove(e);
            view.PointerReleased += (_, e) => OnDragEnd(e);

            // Keyed by element id alone, so a later element with the same id replaces the earlier
            // entry.
            _elementViews[el.Id] = view;
            canvas.Children.Add(view);
        }

        var body = new StackPanel();
        body.Children.Add(strip);
        body.Children.Add(canvas);

        // a report-body section's height is set by dragging its bottom edge -
        // the label section has no handle
        if (b.Kind != "label")
        {
            // The -3 margins above and below cancel the 6-unit height, so the handle straddles the
            // bottom edge without adding to the stack's height.
            var handle = new Border
            {
                Height = 6,
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.SizeNorthSouth),
                Margin = new Avalonia.Thickness(0, -3, 0, -3)
            };
            ToolTip.SetTip(handle, "Drag to change the height");
            handle.PointerPressed += (_, e) =>
            {
                // Any button other than the left one is ignored and the press is left unhandled.
                if (!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed)
                {
                    return;
                }
                vm.SelectPart(bandIndex, part);
                // Checkpoint is called once at press time, before the drag changes any height. The
                // Drag then records the pointer start relative to this view and the part's
                // starting height.
                vm.Checkpoint();
                _drag = new Drag(
                    "band",
                    e.GetPosition(this),
                    new(),
                    new(),
                    bandIndex,
                    part,
                    PrintLayoutEditing.PartHeight(vm.Layout, vm.Layout.Bands[bandIndex], part));
                // Capture keeps moves and the release coming to the handle even after the pointer
                // leaves its 6-unit strip.
                e.Pointer.Capture(handle);
                e.Handled = true;
            };
            handle.PointerMoved += (_, e) => OnDragMove(e);
            handle.PointerReleased += (_, e) => OnDragEnd(e);
            body.Children.Add(handle);
        }

        return body;
    }

    /// <summary>
    /// Lines start one step in, so none is drawn on the top or left edge, and they stop short of
    /// the far edges. Steps under 4 units draw nothing at all.
    /// </summary>
    private static void DrawGrid(
        Canvas canvas,
        double width,
        double height,
        double step)
    {
        if (step < 4)
        {
            return;   // a few-pixel step would be a wall of lines
        }

        // A mostly transparent black, so the grid stays faint under the elements.
        var grid = new SolidColorBrush(Color.Parse("#10000000"));
        for (double x = step; x < width; x += step)
        {
            canvas.Children.Add(new Line
            {
                StartPoint = new Point(x, 0),
                EndPoint = new Point(x, height),
                Stroke = grid,
                StrokeThickness = 1,
                Tag = "grid",
                IsHitTestVisible = false
            });
        }
        // The grid lines cannot be hit, so presses pass through them to the canvas.
        for (double y = step; y < height; y += step)
        {
            canvas.Children.Add(new Line
            {
                StartPoint = new Point(0, y),
                EndPoint = new Point(width, y),
                Stroke = grid,
                StrokeThickness = 1,
                Tag = "grid",
                IsHitTestVisible = false
            });
        }
    }

    /// <summary>
    /// Returns the fallback for a null, blank or unparseable colour string; otherwise it returns a
    /// new brush of the parsed colour.
    /// </summary>
    private static IBrush ColorBrush(
        string? css,
        IBrush fallback)
    {
        if (string.IsNullOrWhiteSpace(css))
        {
            return fallback;
        }
        return Color.TryParse(css, out var c) ? new SolidColorBrush(c) : fallback;
    }

    /// <summary>
    /// What's printed in an element's block - a text element's text, fields
    /// as their sample (so the page shows realistic numbers), formulas as
    /// their expression.
    /// </summary>
    private string CanvasText(LayoutElement el)
    {
        // A field shows its prefix text, then its sample or, failing that, its label or key in
        // brackets, then its suffix. So prefix "Total: " with no sample and label "Amount" reads
        // "Total: [Amount]". A formula reads as prefix, "= " and the expression, and any other
        // type shows nothing.
        return el.Type switch
        {
            "text" => Resolve(el.Text ?? string.Empty),
            "field" when !string.IsNullOrEmpty(el.Field) =>
                Resolve(el.Text ?? string.Empty) +
                (_vm!.Fields.FirstOrDefault(f => f.Key == el.Field)?.Sample
                 ?? "[" + (_vm.Fields.FirstOrDefault(f => f.Key == el.Field)?.Label ?? el.Field) + "]") +
                el.Suffix,
            "field" => "(choose a field)",
            "formula" => Resolve(el.Text ?? string.Empty) + "= " + (string.IsNullOrEmpty(el.Formula) ? "(formula)" : el.Formula) + el.Suffix,
            _ => string.Empty
        };
    }

    // {date} / {time} are filled in when the block is drawn
    private string Resolve(
        string text) =>
        text.Replace("{date}", System.DateTime.Now.ToString("dd-MM-yyyy"), StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", System.DateTime.Now.ToString("HH:mm"), StringComparison.OrdinalIgnoreCase);
    #endregion
}
