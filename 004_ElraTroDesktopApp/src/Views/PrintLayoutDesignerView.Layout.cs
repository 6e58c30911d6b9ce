/*
 * Builds the designer's whole control tree in code and assigns it to Content. The view has a
 * header toolbar, a left pane (saved layouts, ready-made designs, element palette, searchable
 * field list), a centre pane (zoom, snap, alignment and band tools above a scrollable paper), a
 * right properties panel, a welcome panel and a status bar. Most events route to one
 * DesignerHandlers instance that holds this view and references to the snap box, grid toggle, band
 * picker and paper scroller. Palette and alignment buttons call the view model directly through
 * _vm?, so clicks do nothing while no view model is set.
 */
namespace ElraTro.Desktop.App.Views;

using BranoRel.Application.Features.Designer;
using BranoRel.Application.Features.Designer.Layouts;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

/// <summary>
/// Visual print-layout designer for the desktop: bands with draggable and resizable elements,
/// a fields palette to place sample data anywhere, undo/redo and save.
/// </summary>
public sealed partial class PrintLayoutDesignerView : UserControl
{
    /// <summary>
    /// Wires and places controls that are fields of the view, such as _save, _name, _layouts,
    /// _paper and _props, alongside local buttons built with Btn; each event hookup here adds a
    /// handler, so running Build a second time would fire every handler twice.
    /// </summary>
    private void Build()
    {
        // The buttons and lists are wired through the same handlers as the designer's markup.
        var h = new DesignerHandlers { View = this };
        var back = Btn("← Back (Esc)", false);  back.Click += h.OnClose;
        var newBtn = Btn("＋ New", primary: true);    newBtn.Click += h.OnNew;
        var openBtn = Btn("📂 Open", tip: "Open a saved layout - search by name; layouts copied into the profiles folder from another PC are listed too");
        openBtn.Click += h.OnOpen;
        // Save, save-copy, page setup, preview and defaults use async lambdas that await the
        // view's own methods instead of going through the handlers object.
        _save.Click += async (_, _) => await SaveAsync();
        _saveCopy.Click += async (_, _) => await SaveCopyAsAsync();
        _undo.Click += h.OnUndo;
        _redo.Click += h.OnRedo;
        _pageBtn.Click += async (_, _) => await PickPageSetupAsync();
        var previewBtn = Btn("👁 Preview");      previewBtn.Click += async (_, _) => await PreviewAsync();
        var defaultBtn = Btn("★ Use for printing", tip: "Choose which vouchers print with this layout (web and desktop)");
        defaultBtn.Click += async (_, _) => await DefaultsAsync();
        var delBtn = Btn("🗑 Delete");            delBtn.Click += h.OnDelete;
        var foldBtn = Btn("📁 Profiles folder",
            tip: "Open the folder your layouts are saved in, save every layout there, or import a layout file from another installation");
        var foldMenu = new MenuFlyout();
        var openFolder = new MenuItem { Header = "Open the folder" };
        openFolder.Click += h.OnOpenFolder;
        foldMenu.Items.Add(openFolder);
        var saveAll = new MenuItem { Header = "Save all layouts to the folder" };
        saveAll.Click += h.OnSaveAll;
        var importFile = new MenuItem { Header = "Import a layout file (.erpprint)..." };
        importFile.Click += h.OnImport;
        foldMenu.Items.Add(saveAll);
        foldMenu.Items.Add(importFile);
        // The header and tooltip are rebuilt each time the menu opens, so they show the view
        // model's current profiles folder; with no view model the header reads just "📂 Open: " and
        // the tooltip is null.
        foldMenu.Opening += (_, _) =>
        {
            var folder = _vm?.ProfilesFolder;
            openFolder.Header = "📂 Open: " + folder;
            ToolTip.SetTip(openFolder, folder);
        };
        foldBtn.Flyout = foldMenu;

        // The layout name is committed when the box loses focus, not on every keystroke.
        _name.LostFocus += h.OnNameCommitted;
        _active.IsCheckedChanged += h.OnActiveToggled;

        var header = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        // Every header control gets the same right and bottom gap, so the WrapPanel spaces items
        // evenly when they wrap onto a second row.
        foreach (Control c in new Control[] { back, _title, newBtn, openBtn, _name, _save, _saveCopy, _undo, _redo, _pageBtn,
            previewBtn, defaultBtn, delBtn, foldBtn, _active })
        { c.Margin = new Thickness(0, 0, 8, 4); header.Children.Add(c); }

        // Concatenation binds tighter than the conditional, so the whole name-plus-markers string
        // is the non-null branch; e.g. an inactive layout named "Invoice A4" with one default
        // voucher shows "Invoice A4  ★  (inactive)".
        _layouts.ItemTemplate = new FuncDataTemplate<PrintLayoutSummaryDto>((l, _) => new TextBlock
        {
            Text = l is null ? string.Empty : l.Name
                   + (l.DefaultFor.Count > 0 ? "  ★" : string.Empty) + (l.IsActive ? string.Empty : "  (inactive)"),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        });
        _layouts.SelectionChanged += h.OnLayoutSelected;

        // Sample entries show the name above a smaller muted description; null values fall back to
        // empty text.
        _samples.ItemTemplate = new FuncDataTemplate<PrintLayoutTemplateDto>((t, _) => new StackPanel
        {
            Children =
            {
                new TextBlock { Text = t?.Name ?? string.Empty, FontSize = 12.5, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                new TextBlock { Text = t?.Description ?? string.Empty, FontSize = 10.5, Foreground = Muted,
                                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis }
            }
        });
        ToolTip.SetTip(_samples, "Ready-made designs: open one to get a copy you can change and save under your own name. Samples never change.");
        _samples.SelectionChanged += h.OnSampleSelected;

        var palette = new WrapPanel();
        // Each pair is the tool key passed to AddTool and the button caption, e.g. key "image"
        // shows "Picture".
        foreach (var (t, label) in new[] { ("text", "Text"), ("field", "Field"), ("formula", "Formula"), ("line", "Line"), ("box", "Box"), ("image", "Picture"), ("logo", "Logo"), ("barcode", "Barcode"), ("qrcode", "QR code") })
        {
            // The lambda below captures this per-iteration copy of the tool key.
            var type = t;
            var b = new Button { Content = label, Width = 74, Margin = new Thickness(0, 0, 4, 4), FontSize = 11, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
            b.Click += (_, _) => _vm?.AddTool(type);
            palette.Children.Add(b);
        }
        _fieldSearch.TextChanged += h.OnSearchChanged;
        // The field list mixes plain strings, drawn as bold category headings, with
        // DesignerFieldDto rows; any other item renders as an empty TextBlock.
        _fields.ItemTemplate = new FuncDataTemplate<object>((o, _) =>
            o is string cat
                ? (Control)new TextBlock { Text = cat, FontWeight = FontWeight.Bold, FontSize = 11, Foreground = Muted, Margin = new Thickness(0, 4, 0, 0) }
                : o is DesignerFieldDto f
                    ? new StackPanel { Children =
                    {
                        new TextBlock { Text = f.Label, FontSize = 12.5 },
                        new TextBlock { Text = string.IsNullOrEmpty(f.Sample) ? f.Key : "e.g. " + f.Sample, FontSize = 10.5, Foreground = Muted,
                                        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis }
                    }}
                    : (Control)new TextBlock());
        _fields.SelectionChanged += h.OnFieldPicked;

        var left = new DockPanel { Width = 250, Margin = new Thickness(0, 0, 8, 0) };
        var palPane = new StackPanel { Spacing = 2 };
        palPane.Children.Add(_profilesCaption);
        palPane.Children.Add(_layouts);
        palPane.Children.Add(Caption("READY-MADE DESIGNS (open a fresh copy)"));
        palPane.Children.Add(_samples);
        palPane.Children.Add(Caption("ADD (click)"));
        palPane.Children.Add(palette);
        palPane.Children.Add(Caption("FIELDS (click to add)"));
        palPane.Children.Add(_fieldSearch);
        palPane.Children.Add(_fieldHint);
        // The palette stack docks to the top; _fields is added last and so takes the remaining
        // height of the left pane.
        DockPanel.SetDock(palPane, Dock.Top);
        left.Children.Add(palPane);
        left.Children.Add(_fields);

        var align = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        Button zoomOut = Btn("−", false, tip: "Zoom out"), zoomIn = Btn("+", false, tip: "Zoom in");
        zoomOut.Click += h.OnZoomOut;
        zoomIn.Click += h.OnZoomIn;
        // Index 2 starts the designer at "Snap 1 mm"; the handler receives the combo through
        // h.snap so it can read the choice.
        var snap = new ComboBox
            { ItemsSource = new[] { "No snap", "Snap 0.5 mm", "Snap 1 mm", "Snap 2 mm", "Snap 5 mm" }, SelectedIndex = 2, VerticalAlignment = VerticalAlignment.Center };
        h.snap = snap;
        snap.SelectionChanged += h.OnSnapChanged;
        var grid = new CheckBox { Content = "Grid", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        h.grid = grid;
        grid.IsCheckedChanged += h.OnGridToggled;
        align.Children.Add(zoomOut);
        align.Children.Add(_zoomText);
        align.Children.Add(zoomIn);
        align.Children.Add(snap);
        align.Children.Add(grid);
        // Each tuple is the Align mode key, the button glyph and the tooltip text, which gets "
        // (to the first selected)" appended, e.g. "Align tops (to the first selected)".
        foreach (var (mode, tbl, fn) in new[] { ("left", "⇤", "Align left edges"), ("centerH", "↔", "Align centres"), ("right", "⇥", "Align right edges"),
            ("top", "⤒", "Align tops"), ("centerV", "↕", "Align middles"), ("bottom", "⤓", "Align bottoms"),
            ("sameWidth", "=W", "Same width"), ("sameHeight", "=H", "Same height") })
        { var m = mode; var b = Btn(tbl, false, tip: fn + " (to the first selected)"); b.Click += (_, _) => _vm?.Align(m); align.Children.Add(b); }
        Button spaceH = Btn("⋯", false, tip: "Space evenly across"), spaceV = Btn("⋮", false, tip: "Space evenly down"),
               dup = Btn("⧉", false, tip: "Duplicate (Ctrl+D)");
        spaceH.Click += h.OnDistributeHorizontally;
        spaceV.Click += h.OnDistributeVertically;
        dup.Click += h.OnDuplicate;
        // With no initial selection the placeholder "+ Band" shows; the handler gets this combo
        // through h.addBand.
        var addBand = new ComboBox
        {
            PlaceholderText = "+ Band",
            ItemsSource = new[] { "Page header (every page)", "Header", "Detail - item lines", "Detail - ledger lines", "Detail - HSN / tax summary",
                "Detail - rate-wise tax (CGST% · SGST% · CESS% · base · tax)", "Detail - payments (cash / UPI / card)", "Footer", "Page footer (every page)" },
            VerticalAlignment = VerticalAlignment.Center
        };
        h.addBand = addBand;
        addBand.SelectionChanged += h.OnAddBand;
        align.Children.Add(spaceH);
        align.Children.Add(spaceV);
        align.Children.Add(dup);
        align.Children.Add(addBand);
        // Applied after all toolbar items are added, so the zoom text, snap box, grid toggle and
        // band picker share the buttons' spacing.
        foreach (Control c in align.Children) c.Margin = new Thickness(0, 0, 4, 4);

        _paperFrame.Child = _paper;
        // The grey background around the paper is visible only inside this scroller; the
        // horizontal scrollbar appears when the zoomed page is wider than the pane.
        var paperScroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Background = new SolidColorBrush(Color.Parse("#E9ECEF")) };
        var pane = new StackPanel { Margin = new Thickness(24), Spacing = 8 };
        pane.Children.Add(_paperFrame);
        pane.Children.Add(new TextBlock
        {
            Text = "Drag to move, the blue corner to resize, a band's lower edge to change its height. Arrows nudge (Shift = 5 mm, Alt = resize), "
                   + "Shift+click selects more, Ctrl+C / V / D, Del, Ctrl+Z / Y, Ctrl+S saves. Sample values are shown; Preview prints real data.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 11, Foreground = Muted, MaxWidth = 760,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
        });
        paperScroll.Content = pane;
        h.paperScroll = paperScroll;
        // Presses anywhere in the scroller, including the grey area around the page, go to
        // OnPaperPressed; the handler holds the scroller through h.paperScroll.
        paperScroll.PointerPressed += h.OnPaperPressed;

        var centre = new DockPanel();
        DockPanel.SetDock(align, Dock.Top);
        // The toolbar docks to the top and the paper scroller, added last, fills the rest of the
        // centre.
        centre.Children.Add(align);
        centre.Children.Add(paperScroll);

        var right = new Border { Width = 310, Margin = new Thickness(8, 0, 0, 0),
            BorderBrush = new SolidColorBrush(Color.Parse("#D0D5DD")), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Background = Brushes.White, Child = new ScrollViewer { Content = _props, Padding = new Thickness(12) } };

        // The side panes have fixed widths (250 and 310), so the auto columns take those sizes and
        // the centre star column gets whatever width is left.
        _editor.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
        Grid.SetColumn(left, 0); Grid.SetColumn(centre, 1); Grid.SetColumn(right, 2);
        _editor.Children.Add(left); _editor.Children.Add(centre); _editor.Children.Add(right);

        // The welcome panel offers a separate "New layout" button wired to OnNewEmpty, distinct
        // from the header's New button wired to OnNew.
        var createBtn = Btn("＋ New layout", primary: true);
        createBtn.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        createBtn.Click += h.OnNewEmpty;
        _welcome.Children.Add(new TextBlock { Text = "Design your own prints", FontSize = 18, FontWeight = FontWeight.Bold,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center });
        _welcome.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = Muted,
            Text = "Start from a ready-made A4, A5, thermal-receipt or label layout, place any field, label, line, logo, barcode or QR code anywhere, add your own calculations, and choose which prints use it. Layouts are shared with the web app." });
        _welcome.Children.Add(createBtn);
        var openBtn2 = Btn("📂 Open a saved layout");
        openBtn2.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        openBtn2.Click += h.OnOpen;
        _welcome.Children.Add(openBtn2);

        var statusBar = new Border { Padding = new Thickness(10, 6), Margin = new Thickness(0, 8, 0, 0),
            CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(Color.Parse("#F3F4F6")), Child = _status };

        var outer = new DockPanel { Margin = new Thickness(16) };
        // Header and status bar are docked and added before the stage, so the stage, added last,
        // fills the middle of the outer panel.
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        outer.Children.Add(header);
        outer.Children.Add(statusBar);
        // Editor and welcome panel share one grid cell; the welcome panel is added later and so
        // draws above the editor wherever both are visible.
        var stage = new Grid();
        stage.Children.Add(_editor);
        stage.Children.Add(_welcome);
        outer.Children.Add(stage);

        Content = outer;
    }
}
