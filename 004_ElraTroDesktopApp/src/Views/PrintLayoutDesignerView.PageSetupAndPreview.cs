/*
 * Holds the designer view's dialogs for paper set-up, preview, default-voucher choice and picture
 * picking, each built in code as a small modal window over Owner and reading or changing the
 * layout only through _vm. Page set-up edits a working PageSetup copy and hands it to ApplyPage
 * only after Apply. Font and fill-page are the exception and are pushed into the layout as they
 * change. Preview first asks which voucher to show, renders HTML through the view model, and opens
 * it in the shared preview window or the system's default handler. The defaults dialog needs a
 * saved layout with no unsaved changes, and a picked picture is stored in the layout as a base64
 * data URI.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BranoRel.Application.Features.Designer.Layouts;
using ElraTro.Desktop.App.ViewModels;
using ElraTro.Desktop.Core.Printing;
using System.Diagnostics;
using ElraTro.Desktop.App.Infrastructure;
using System.Collections.Generic;

namespace ElraTro.Desktop.App.Views;

public sealed partial class PrintLayoutDesignerView : UserControl
{
    /// <summary>
    /// Used by Val so numbers format and parse with a '.' decimal point whatever the user's locale
    /// is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The cast gives null when DataContext is not a designer view model, so Attach receives null
    /// in that case.
    /// </summary>
    private void OnAttached(object? sender, EventArgs e) => Attach(DataContext as PrintLayoutDesignerViewModel);

    /// <summary>Set up the paper. For a page the sizes are A4/A5/Letter/receipt; for a label the rolls and the A4 sheets they come on.</summary>
    private async Task PageSetupAsync()
    {
        // There is nothing to edit without a view model, and the dialog cannot be shown modally
        // without an owner window.
        if (_vm is null || Owner is null) return;

        // The fields are copied into s, a working copy, so Cancel or closing the window leaves the
        // layout's sizes and margins untouched.
        var p = _vm.Layout.Page;
        var s = new PageSetup
        {
            WidthMm = p.WidthMm, HeightMm = p.HeightMm,
            MarginTopMm = p.MarginTopMm, MarginRightMm = p.MarginRightMm, MarginBottomMm = p.MarginBottomMm, MarginLeftMm = p.MarginLeftMm,
            FontFamily = p.FontFamily, FontSizePt = p.FontSizePt, Copies = p.Copies,
            LabelWidthMm = p.LabelWidthMm, LabelHeightMm = p.LabelHeightMm, Across = p.Across, Down = p.Down, GapXMm = p.GapXMm, GapYMm = p.GapYMm,
            FillPage = p.FillPage,
        };

        var w = SmallWindow(_vm.IsLabel ? "Label and sheet set-up" : "Page set-up", 520);
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 8 };
        // Lists every reason the current settings are invalid, one per line, and stays empty when
        // there are none.
        var problems = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#B42318")), TextWrapping = TextWrapping.Wrap
        };
        var apply = Btn("Apply", primary: true);
        // Each numeric box is kept with its setter and getter so that a preset can rewrite every
        // box's text from s after it changes the values.
        var boxes = new List<(TextBox Box, Action<decimal> Set, Func<decimal> Get)>();
        // The problems of the working copy with the current bands; Apply is offered only without any.
        void RefreshProblems()
        {
            // Validates a throwaway definition made of the working page and the layout's real
            // bands, so problems that depend on band content show before Apply.
            var all = PrintLayoutEditing.PageProblems(new PrintLayoutDefinition { Page = s, Bands = _vm.Layout.Bands }, _vm.Kind);
            problems.Text = string.Join(Environment.NewLine, all);
            apply.IsEnabled = all.Count == 0;
        }
        // Font and fill-page take effect at once (not held back for Apply).
        void Set(object? _) => _vm.Change(l => { l.Page.FontFamily = s.FontFamily; l.Page.FillPage = s.FillPage; });
        // This writes the value and parses its text back with the invariant culture, and returns
        // fb (default 0) when that text does not parse.
        decimal Val(Func<decimal> get, decimal fb = 0m) { return !decimal.TryParse(get().ToString(Inv), NumberStyles.Any, Inv, out var x) ? fb : x; }

        (string Name, Action Use)[] presets = _vm.IsLabel
            // A label roll and the A4 sheet the same labels come on.
            ? [
                ("50 x 25 mm, 1 across (roll)",        () => { s.WidthMm = 50m;   s.HeightMm = 25m;   s.Across = 1; s.Down = 1; s.GapXMm = 0m; s.GapYMm = 0m; s.MarginTopMm = 0m; s.MarginRightMm = 0m; s.MarginBottomMm = 0m; s.MarginLeftMm = 0m; }),
                ("38 x 25 mm, 2 across (roll)",        () => { s.WidthMm = 38m;   s.HeightMm = 25m;   s.Across = 2; s.Down = 1; s.GapXMm = 3m; s.GapYMm = 0m; s.MarginTopMm = 0m; s.MarginRightMm = 0m; s.MarginBottomMm = 0m; s.MarginLeftMm = 0m; }),
                ("50 x 25 mm, 2 across (4 inch roll)", () => { s.WidthMm = 50m;   s.HeightMm = 25m;   s.Across = 2; s.Down = 1; s.GapXMm = 3m; s.GapYMm = 0m; s.MarginTopMm = 0m; s.MarginRightMm = 0m; s.MarginBottomMm = 0m; s.MarginLeftMm = 0m; }),
                ("38 x 25 mm, 3 across (4 inch roll)", () => { s.WidthMm = 38m;   s.HeightMm = 25m;   s.Across = 3; s.Down = 1; s.GapXMm = 3m; s.GapYMm = 0m; s.MarginTopMm = 0m; s.MarginRightMm = 0m; s.MarginBottomMm = 0m; s.MarginLeftMm = 0m; }),
                ("100 x 50 mm, 1 across (roll)",       () => { s.WidthMm = 100m;  s.HeightMm = 50m;   s.Across = 1; s.Down = 1; s.GapXMm = 0m; s.GapYMm = 0m; s.MarginTopMm = 0m; s.MarginRightMm = 0m; s.MarginBottomMm = 0m; s.MarginLeftMm = 0m; }),
                ("A4 sheet, 65 labels (38.1 x 21.2 mm)", () => { s.WidthMm = 210m; s.HeightMm = 297m; s.Across = 5; s.Down = 13; s.GapXMm = 2.5m; s.GapYMm = 0m; s.MarginTopMm = 10.7m; s.MarginRightMm = 4.7m; s.MarginBottomMm = 10.7m; s.MarginLeftMm = 4.7m; }),
                ("A4 sheet, 21 labels (70 x 42.3 mm)", () => { s.WidthMm = 210m; s.HeightMm = 297m; s.Across = 3; s.Down = 7;  s.GapXMm = 0m;   s.GapYMm = 0m; s.MarginTopMm = 15.3m; s.MarginRightMm = 1.8m; s.MarginBottomMm = 15.3m; s.MarginLeftMm = 1.8m; }),
                ("A4 sheet, 40 labels (52.5 x 29.7 mm)", () => { s.WidthMm = 210m; s.HeightMm = 297m; s.Across = 4; s.Down = 10; s.GapXMm = 0m;   s.GapYMm = 0m; s.MarginTopMm = 13.5m; s.MarginRightMm = 0m; s.MarginBottomMm = 13.5m; s.MarginLeftMm = 0m; }),
                ("A4 sheet, 24 labels (64 x 34 mm)",   () => { s.WidthMm = 210m; s.HeightMm = 297m; s.Across = 3; s.Down = 8;  s.GapXMm = 2.5m; s.GapYMm = 0m; s.MarginTopMm = 13.5m; s.MarginRightMm = 4.5m; s.MarginBottomMm = 13.5m; s.MarginLeftMm = 4.5m; })]
            : [("A4 portrait (210 x 297 mm)", () => { s.WidthMm = 210m; s.HeightMm = 297m; s.MarginTopMm = s.MarginRightMm = s.MarginBottomMm = s.MarginLeftMm = 10m; }),
               ("A4 landscape (297 x 210 mm)", () => { s.WidthMm = 297m; s.HeightMm = 210m; s.MarginTopMm = s.MarginRightMm = s.MarginBottomMm = s.MarginLeftMm = 10m; }),
               ("A5 portrait (148 x 210 mm)", () => { s.WidthMm = 148m; s.HeightMm = 210m; s.MarginTopMm = s.MarginRightMm = s.MarginBottomMm = s.MarginLeftMm = 8m; }),
               ("A5 landscape (210 x 148 mm)", () => { s.WidthMm = 210m; s.HeightMm = 148m; s.MarginTopMm = s.MarginRightMm = s.MarginBottomMm = s.MarginLeftMm = 8m; }),
               ("Letter (216 x 279 mm)", () => { s.WidthMm = 216m; s.HeightMm = 279m; s.MarginTopMm = s.MarginRightMm = s.MarginBottomMm = s.MarginLeftMm = 10m; }),
               ("80 mm receipt roll", () => { s.WidthMm = 80m; s.HeightMm = 0m; s.MarginTopMm = 2m; s.MarginRightMm = 2m; s.MarginBottomMm = 2m; s.MarginLeftMm = 2m; }),
               ("3 inch (76 mm) roll", () => { s.WidthMm = 76.2m; s.HeightMm = 0m; s.MarginTopMm = 2m; s.MarginRightMm = 2m; s.MarginBottomMm = 2m; s.MarginLeftMm = 2m; }),
               ("58 mm receipt roll", () => { s.WidthMm = 58m; s.HeightMm = 0m; s.MarginTopMm = 2m; s.MarginRightMm = 2m; s.MarginBottomMm = 2m; s.MarginLeftMm = 2m; })];
        // The label list is shown only for label layouts and the paper list only for page layouts.
        var preset = new ComboBox { ItemsSource = presets.Select(x => x.Name).ToArray(), PlaceholderText = "Ready-made size", HorizontalAlignment = HorizontalAlignment.Stretch };
        // Choosing a preset overwrites s, refreshes every box with Num(Get()) and re-validates.
        // For example, the 80 mm receipt roll sets width 80, height 0 (a continuous roll) and 2 mm
        // margins all round. SelectedIndex is -1 when nothing is chosen, which the guard skips.
        preset.SelectionChanged += (_, _) => { if (preset.SelectedIndex >= 0) { presets[preset.SelectedIndex].Use(); foreach (var (Box, _, Get) in boxes) Box.Text = Num(Get()); RefreshProblems(); } };
        panel.Children.Add(preset);

        // Every edit writes into s and re-validates at once. The box is registered in boxes so
        // presets can refresh it. Counts and font size use this helper too, not only millimetre
        // values.
        TextBox MmBox(Func<decimal> g, Action<decimal> set) { var b = NumberBox(g(), v => { set(v); RefreshProblems(); }); boxes.Add((b, set, g)); return b; }
        if (_vm.IsLabel)
        {
            panel.Children.Add(Caption("EACH LABEL"));
            panel.Children.Add(Row(Labeled("Width mm", MmBox(() => s.WidthMm, v => s.WidthMm = v)), Labeled("Height mm", MmBox(() => s.HeightMm, v => s.HeightMm = v))));
            // Across and Down are stored as int, so a typed 2.7 becomes 2 by truncation.
            panel.Children.Add(Row(Labeled("Across", MmBox(() => s.Across, v => s.Across = (int)v)), Labeled("Down (rows per sheet)", MmBox(() => s.Down, v => s.Down = (int)v)), Labeled("Gap across", MmBox(() => s.GapXMm, v => s.GapXMm = v)), Labeled("Gap down", MmBox(() => s.GapYMm, v => s.GapYMm = v))));
        }
        panel.Children.Add(Caption(_vm.IsLabel ? "PAPER / ROLL" : "PAPER"));
        // Height 0 stands for a continuous roll, as the receipt presets set it.
        panel.Children.Add(Row(Labeled("Width mm", MmBox(() => s.WidthMm, v => s.WidthMm = v)), Labeled("Height mm (0 = continuous roll)", MmBox(() => s.HeightMm, v => s.HeightMm = v))));
        panel.Children.Add(Row(Labeled("Top", MmBox(() => s.MarginTopMm, v => s.MarginTopMm = v)), Labeled("Bottom", MmBox(() => s.MarginBottomMm, v => s.MarginBottomMm = v)), Labeled("Left", MmBox(() => s.MarginLeftMm, v => s.MarginLeftMm = v)), Labeled("Right", MmBox(() => s.MarginRightMm, v => s.MarginRightMm = v))));
        if (!_vm.IsLabel)
        {
            // Shown only for page layouts; label layouts never offer fill-page.
            var fill = new CheckBox { IsChecked = s.FillPage, Content = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "Fill the page - totals and footer at the bottom of the page, item table down to them (only the last page of a bill changes; not for a roll)" } };
            // The assignment stores the tick in s and also passes it to Set, which writes both the
            // font and fill-page into the layout straight away, even if the dialog is then
            // cancelled.
            fill.IsCheckedChanged += (_, _) => { if (_vm is not null) Set(s.FillPage = fill.IsChecked == true); };
            panel.Children.Add(fill);
        }

        panel.Children.Add(Caption("TEXT AND COPIES"));
        var families = new[] { "Arial", "Calibri", "Segoe UI", "Tahoma", "Verdana", "Times New Roman", "Georgia", "Courier New", "Consolas", "Nirmala UI" };
        // IndexOf gives -1 for a font that is not in the list, so Math.Max falls back to index 0
        // (Arial). The index is set before the handler is attached, so this first selection
        // changes nothing in the layout.
        var font = new ComboBox { ItemsSource = families, SelectedIndex = Math.Max(0, Array.IndexOf(families, s.FontFamily)), Width = 160 };
        // Like fill-page, the font applies at once, and the paper is redrawn so the change shows
        // behind the dialog.
        font.SelectionChanged += (_, _) => { if (_vm is not null && font.SelectedItem is string f) { Set(s.FontFamily = f); RenderPaper(); } };
        var textRow = Row(Labeled("Font", font), Labeled("Size pt", MmBox(() => Val(() => s.FontSizePt), v => s.FontSizePt = v)));
        // Copies are offered only for page layouts. The cast relies on Row returning a Panel so
        // that another cell can be appended.
        if (!_vm.IsLabel) ((Panel)textRow).Children.Add(Labeled("Copies", MmBox(() => Val(() => s.Copies), v => s.Copies = (int)v)));
        panel.Children.Add(textRow);

        panel.Children.Add(problems);
        var cancel = Btn("Cancel");
        cancel.Click += (_, _) => w.Close();
        var applied = false;
        // Only Apply sets applied. Closing the window any other way counts as Cancel.
        apply.Click += (_, _) => { applied = true; w.Close(); };
        panel.Children.Add(Row(apply, cancel));

        w.Content = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // Sets the starting problem text and Apply's enabled state from the opening values before
        // the window appears.
        RefreshProblems();
        await w.ShowDialog(Owner);

        // The only point where sizes, margins, label grid, size and copies reach the layout.
        if (applied) _vm.ApplyPage(s);
    }

    /// <summary>Preview the layout: for a page layout, search for a bill by number or fall back to its sample data, so what someone
    /// then prints is what they saw. A label layout has no bill behind it.</summary>
    private async Task PreviewAsync()
    {
        if (_vm is null || Owner is null) return;

        // Stays null for label layouts and for sample data, and the renderer receives null in
        // those cases.
        Guid? voucherId = null;

        // A label layout skips the voucher dialog and goes straight to rendering.
        if (!_vm.IsLabel)
        {
            var w = SmallWindow("Preview", 520);
            var search = new TextBox { Watermark = "Voucher number (blank = sample data)", Width = 300 };

            var results = new ListBox { Height = 220 };
            var chosen = false;

            // async void because it is started from key and click handlers that cannot await it.
            async void Search()
            {
                var found = await _vm.FindVouchersAsync(search.Text ?? "");
                // The list is replaced only when at least one voucher is found. An empty or null
                // result leaves the earlier results shown.
                if (found is { Count: > 0 })
                    results.ItemsSource = found.Select(f => new VoucherListItem(f.Id, f.Label)).ToList();
            }

            search.KeyDown += (_, e) => { if (e.Key == Key.Enter) Search(); };
            var byNumber = Btn("Search");
            byNumber.Click += (_, _) => Search();

            var sample = Btn("Preview with sample data", primary: true);
            sample.Click += (_, _) => { chosen = true; w.Close(); };
            // Double-tapping counts as a choice even with no selected item, in which case
            // voucherId stays null and sample data is previewed.
            results.DoubleTapped += (_, _) => { if (results.SelectedItem is VoucherListItem v) voucherId = v.Id; chosen = true; w.Close(); };
            var real = Btn("Preview the selected voucher");
            real.Click += (_, _) =>
            {
                // Without a selected voucher, this closes the dialog without choosing, so no
                // preview follows.
                if (results.SelectedItem is VoucherListItem v) { voucherId = v.Id; chosen = true; }
                w.Close();
            };

            w.Content = new StackPanel
            {
                Margin = new Thickness(18), Spacing = 8,
                Children = { Row(search, byNumber), results, Row(real, sample) }
            };
            await w.ShowDialog(Owner);

            // Closing the window, or pressing the selected-voucher button with nothing selected,
            // ends here without a preview.
            if (!chosen) return;
        }

        var preview = await _vm.RenderPreviewAsync(voucherId);
        // A null render means there is nothing to show, so no file is written.
        if (preview is null) return;

        var title  = "Preview - " + (string.IsNullOrWhiteSpace(_vm.LayoutName) ? "layout" : _vm.LayoutName);
        // The HTML is written to a file and its path is used for both ways of showing it.
        var path   = VoucherPrinter.WriteHtml(title, preview.Html);
        // Millimetres to inches: an 80 mm roll gives 80 / 25.4 ≈ 3.15 inches.
        var inches = (double)preview.PaperWidthMm / 25.4;
        // A page shows its height so the break shows where the page ends; a roll leaves it out, which makes it one continuous strip.
        var height = preview.PaperHeightMm > 0 ? (double?)((double)preview.PaperHeightMm / 25.4) : null;

        // The same preview window the bills use.
        var service = PrintPreviewService.Current;
        // When no shared preview service exists, the file is opened with the system's default
        // handler for it.
        if (service is not null)
            service.Show(new PrintJob(title, path, new PrintProfile { Document = "Designed layout" }, null, (inches, height, 0d), null), false);
        else
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>Tick the vouchers this layout prints. A layout that was a default for one of them stops being, the same for every layout of that kind.</summary>
    private async Task DefaultsAsync()
    {
        if (_vm is null || Owner is null) return;
        // Defaults are stored against the saved layout id, so an unsaved or changed layout is
        // refused with a status message.
        if (_vm.LayoutId is not { } id || _vm.IsDirty) { _vm.StatusMessage = "Save the layout first."; return; }

        // A layout with no summary or no defaults starts with every box unticked.
        var current = _vm.Summary?.DefaultFor ?? [];
        var w       = SmallWindow("Use this layout for printing", 420);
        // Each box keeps its voucher key in Tag, because its Content is the longer display text
        // from DefaultForLabel.
        var checks  = _vm.DefaultForChoices.Select(c => new CheckBox
        {
            Content = DefaultForLabel(c), IsChecked = current.Contains(c), Tag = c
        }).ToList();

        var save   = Btn("Save", primary: true);
        var cancel = Btn("Cancel");
        var ok     = false;

        save.Click   += (_, _) => { ok = true; w.Close(); };
        cancel.Click += (_, _) => w.Close();

        var list = new StackPanel { Spacing = 4 };
        foreach (var c in checks) list.Children.Add(c);

        w.Content = new StackPanel
        {
            Margin = new Thickness(18), Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap, Foreground = Muted,
                    Text = "Ticked vouchers print with this layout (on the desktop and the web). Another layout that was the default for one of them stops being its default. Untick all to go back to the built-in print."
                },
                new ScrollViewer { MaxHeight = 360, Content = list },
                Row(save, cancel)
            }
        };
        await w.ShowDialog(Owner);
        // The full ticked set is sent, so an empty list is allowed and clears this layout's
        // defaults.
        if (ok) await _vm.SetDefaultsAsync(checks.Where(c => c.IsChecked == true).Select(c => (string)c.Tag!).ToList());
    }

    /// <summary>
    /// Captures a drag gesture: the pointer start, each element's original box in mm keyed by id,
    /// and for band resizing the band index, part and its starting height.
    /// </summary>
    /// <summary>A voucher found for the preview, shown by its label.</summary>
    private sealed record VoucherListItem(Guid Id, string Label)
    {
        /// <summary>
        /// The ListBox shows items through ToString, so only the label appears in the list.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed partial record Drag(string Mode, Point Start,
        Dictionary<string, (decimal X, decimal Y, decimal W, decimal H)> Origin,
        List<LayoutElementRef> Refs, int Band, LayoutBandPart Part, decimal OriginHeight)
    {
        /// <summary>
        /// The only settable member; the positional values cannot change once the record is
        /// created.
        /// </summary>
        public bool Moved { get; set; }
    }

    /// <summary>Pick a picture. Embedded whole, so the layout keeps drawing once the file is moved or copied to another shop.</summary>
    private async Task PickPictureAsync()
    {
        // Without a top-level window or storage provider there is no file picker, so nothing
        // happens.
        if (_vm is null || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a picture", AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Pictures")
                { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp", "*.svg" } }]
        });
        // An empty result means the picker was cancelled.
        if (files.Count == 0) return;

        // The whole file is read into memory before the size is checked.
        await using var stream = await files[0].OpenReadAsync();
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        // The limit is 400 × 1024 = 409,600 bytes, and a larger file leaves the layout unchanged.
        if (ms.Length > 400 * 1024) { _vm.StatusMessage = "Choose a picture under 400 KB."; return; }

        // The type comes from the file name's extension. Any extension other than the four listed,
        // including .jpg and .jpeg, is labelled image/jpeg.
        var type = Path.GetExtension(files[0].Name).ToLowerInvariant() switch
        {
            ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp", ".svg" => "image/svg+xml", _ => "image/jpeg"
        };
        // A data URI carries the picture inside the layout, with no file path to resolve later.
        var data = "data:" + type + ";base64," + Convert.ToBase64String(ms.ToArray());
        _vm.Patch(x => x.ImageData = data);
    }

    /// <summary>
    /// Turns a voucher key into the checkbox text. Keys without a longer description are shown as
    /// they are.
    /// </summary>
    internal static string DefaultForLabel(string c) => c switch
    {
        "Purchase" => "Purchase (also Purchase Orders and Receipt Notes with no layout of their own)",
        "Journal" => "Journal (also Contra, stock and the other vouchers with no layout of their own)",
        _ => c
    };
}
