/*
 * Dialog-driven actions of the print layout designer view: confirming and deleting the current
 * layout, choosing a document to preview the layout with, asking for a layout name, and editing
 * page setup. Each dialog is built in code as a Window around a StackPanel and shown modally over
 * the view's VisualRoot. Button and key handlers set captured local variables and close the
 * window, and the method reads those variables once ShowDialog returns. All four methods work
 * through the view model in _vm: layout id and name, voucher search, preview rendering, used
 * names, and the layout's page object and kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using ElraTro.Desktop.App.ViewModels;
using BranoRel.Application.Features.Designer.Layouts;

namespace ElraTro.Desktop.App.Views;

public sealed partial class PrintLayoutDesignerView : UserControl
{
    /// <summary>
    /// Returns at once when there is no view model or the layout has no id, so a layout without an
    /// id is never offered for deletion; otherwise the view model deletes it only after the user
    /// confirms.
    /// </summary>
    private async System.Threading.Tasks.Task DeleteLayoutAsync()
    {
        if (_vm?.LayoutId is null) return;
        if (!await ConfirmAsync("Delete layout", "Delete the layout \"" + _vm.LayoutName + "\"? This cannot be undone.")) return;
        await _vm.DeleteAsync();
    }

    /// <summary>
    /// Shows a modal voucher search; the chosen id, or null for no document, reaches
    /// RenderPreviewAsync only after the dialog has closed.
    /// </summary>
    private async System.Threading.Tasks.Task OpenPreviewDesignerAsync()
    {
        Window w = new() { Title = "Preview with document", Width = 560, Height = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        TextBox search = new() { Watermark = "Search documents" };
        ListBox results = new();
        // Enter on the results list runs the search again with the current box text and marks the
        // key as handled.
        results.KeyDown += async (_, e) => { if (e.Key == global::Avalonia.Input.Key.Enter) { await RunSearchAsync(); e.Handled = true; } };
        Button find = new() { Content = "Search" };
        find.Click += async (_, __) => await RunSearchAsync();
        // The handlers below capture voucherId and chosen, and the method reads them after
        // ShowDialog returns; chosen tells the no-document choice (true, null id) apart from a
        // plain close (false).
        Guid? voucherId = null;
        bool chosen = false;
        Button blank = new() { Content = "Without document" };
        blank.Click += (_, __) => { chosen = true; w.Close(); };
        // Double-tap and Load act only on a selected row; RunSearchAsync stores the voucher Guid
        // as text in Key, so Guid.Parse turns that ToString result back into the id.
        results.DoubleTapped += (_, __) => { if (results.SelectedItem is DesignerFieldOption fo) { voucherId = Guid.Parse(fo.Key); chosen = true; w.Close(); } };
        Button ok = new() { Content = "Load" };
        ok.Click += (_, __) => { if (results.SelectedItem is DesignerFieldOption fo) { voucherId = Guid.Parse(fo.Key); chosen = true; w.Close(); } };
        StackPanel panel = new() { Margin = new global::Avalonia.Thickness(12), Spacing = 8 };
        panel.Children.Add(new DockPanel { Children = { CreateSearchRow(search, find) } });
        panel.Children.Add(results);
        panel.Children.Add(DesignerView.ButtonRow(blank, ok));
        w.Content = panel;
        await w.ShowDialog(VisualRoot as Window);
        // Choosing "Without document" closes the dialog with no id, which renders the sample data;
        // closing the window without a choice loads no preview.
        if (chosen) await _vm!.RenderPreviewAsync(voucherId);

        // The local function queries with the box text, using an empty string when the text is
        // null, and replaces the whole result list.
        async Task RunSearchAsync()
        {
            IReadOnlyList<(Guid Id, string Title)> rows = await _vm!.FindVouchersAsync(search.Text ?? string.Empty);
            // Each row becomes a DesignerFieldOption keyed by the id text and labelled with the
            // title; the last two arguments are an empty string and null.
            results.ItemsSource = rows.Select(v => new DesignerFieldOption(v.Id.ToString(), v.Title, string.Empty, null)).ToList();
        }
    }

    /// <summary>
    /// Asks for a name and returns it trimmed, or null when the user cancels, presses Escape or
    /// closes the window; OK and Enter accept only a name that C reports as acceptable.
    /// </summary>
    private async Task<string?> PromptTextAsync(string title, string label, string initial)
    {
        Window w = new() { Title = "New layout", Width = 460, Height = 170, WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false };
        TextBox box = new() { Watermark = label, Text = initial };
        box.Watermark = "Name already in use";
        TextBlock problem = new() { Foreground = global::Avalonia.Media.Brushes.Firebrick, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, MinHeight = 24 };
        string? result = null;
        // The used-name list is fetched from the view model once, before any typing.
        IReadOnlyList<string> used = _vm!.UsedNames;
        // C returns an error message, or null when the name is acceptable: it trims the text,
        // rejects an empty result, and compares it with each used name, trimmed and ignoring case,
        // so typing "invoice " clashes with a stored " Invoice".
        string? C(string n) { string t = (n ?? string.Empty).Trim(); if (t.Length == 0) return "Enter a name."; return used.Any(u => string.Equals(u.Trim(), t, StringComparison.OrdinalIgnoreCase)) ? "That name is already used - choose a new name." : null; }
        // OK starts enabled only if the initial text already passes, so a prefilled name that is
        // already used must be edited first.
        Button ok = new() { Content = "OK", IsEnabled = C(box.Text) == null };
        void Validate() { string? msg = C(box.Text); problem.Text = msg ?? string.Empty; ok.IsEnabled = msg == null; }
        box.TextChanged += (_, _) => Validate();
        // Commit checks again because Enter reaches it even while OK is disabled; Trim never sees
        // null here, since C rejects null and empty text.
        void Commit() { if (C(box.Text) == null) { result = box.Text.Trim(); w.Close(); } }
        ok.Click += (_, __) => Commit();
        Button cancel = new() { Content = "Cancel" };
        cancel.Click += (_, __) => w.Close();
        // The window-level handler makes Enter commit and Escape cancel, whichever control has
        // focus.
        w.KeyDown += (_, e) => { if (e.Key == global::Avalonia.Input.Key.Enter) { e.Handled = true; Commit(); } else if (e.Key == global::Avalonia.Input.Key.Escape) { w.Close(); } };
        // Focusing the box and selecting all of its text once the window opens lets typing replace
        // the suggested name.
        w.Opened += (_, __) => { box.Focus(); box.SelectAll(); };
        StackPanel panel = new() { Margin = new global::Avalonia.Thickness(12), Spacing = 8 };
        panel.Children.Add(new DockPanel { Children = { DesignerView.Captioned(label, box) } });
        panel.Children.Add(problem);
        panel.Children.Add(DesignerView.ButtonRow(cancel, ok));
        w.Content = panel;
        await w.ShowDialog(VisualRoot as Window);
        // result stays null unless Commit accepted a name.
        return result;
    }

    private async System.Threading.Tasks.Task PickPageSetupAsync()
    {
        // The dialog edits the layout's page object in place; the values it can change are saved
        // first and put back unless the user presses OK.
        PageSetup p = _vm!.Layout.Page;
        // The snapshot holds sixteen page values in a fixed order, and the restore at the end must
        // list them in that same order.
        var saved = (p.LabelWidthMm, p.LabelHeightMm, p.Across, p.Down, p.WidthMm, p.HeightMm, p.GapXMm, p.GapYMm, p.MarginLeftMm, p.MarginTopMm, p.MarginRightMm, p.MarginBottomMm, p.FontFamily, p.FontSizePt, p.Copies, p.FillPage);
        Window w = new() { Title = "Page setup", Width = 600, Height = 640, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Fill-page keeps its stored value, and the checkbox starts from that value.
        System.Collections.Generic.List<(TextBox Box, Action<decimal> Set, Func<decimal> Get)> boxes = new();
        TextBlock problems = new() { TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, Foreground = global::Avalonia.Media.Brushes.Firebrick };
        // OK stays disabled until RefreshProblems finds no problems.
        Button apply = new() { Content = "OK", IsEnabled = false };
        void RefreshProblems()
        {
            // The check wraps the live page object p, not a copy, with the layout's bands in a new
            // definition and passes the layout kind; each returned message becomes one line of
            // text.
            System.Collections.Generic.List<string> all = PrintLayoutEditing.PageProblems(new PrintLayoutDefinition { Page = p, Bands = _vm!.Layout.Bands }, _vm.Kind);
            problems.Text = string.Join(Environment.NewLine, all);
            apply.IsEnabled = all.Count == 0;
        }
        // Numeric makes a box bound to one page value through get and set, and records the pair in
        // boxes so that SetFields can rewrite the box later.
        TextBox Numeric(Func<decimal> get, Action<decimal> set)
        {
            TextBox t = new() { Text = Num(get()), Width = 90 };
            // A comma becomes a dot before parsing with NumberStyles.Number and Inv, so "12,5" and
            // "12.5" both set 12.5; text that fails to parse leaves the page value unchanged and
            // skips the refresh.
            t.TextChanged += (_, __) => { if (decimal.TryParse((t.Text ?? string.Empty).Replace(',', '.'), NumberStyles.Number, Inv, out decimal v)) { set(v); RefreshProblems(); } };
            boxes.Add((t, set, (Func<decimal>)get));
            return t;
        }
        void SetFields()
        {
            // Setting Text can fire a box's TextChanged handler, which writes the parsed text back
            // through that box's setter.
            foreach ((TextBox Box, Action<decimal> Set, Func<decimal> Get) bind in boxes) bind.Box.Text = Num(bind.Get());
            RefreshProblems();
        }
        // Label presets set label size, grid, page width, gaps and margins together. Page width
        // equals columns times label width plus the gaps: 3 x 38 + 2 x 2 = 118 for the small
        // address label, and 5 x 38.1 + 4 x 2.5 + 4.7 + 4.7 = 209.9 for the Europalette entry on a
        // 210 mm sheet. Paper presets change only width and height, and thermal presets also set
        // margins and a height of 0.
        ComboBox preset = new();
        (string name, Action apply)[] presets =
        [
            ("1 x 1 label (50 x 25 mm)", () => { p.LabelWidthMm = 50; p.LabelHeightMm = 25; p.Across = 1; p.Down = 1; p.WidthMm = 50; p.HeightMm = 0; p.GapXMm = 0; p.GapYMm = 0; p.MarginLeftMm = 0; p.MarginTopMm = 0; p.MarginRightMm = 0; p.MarginBottomMm = 0; }),
            ("Internet address label", () => { p.LabelWidthMm = 38; p.LabelHeightMm = 25; p.Across = 2; p.Down = 1; p.WidthMm = 78; p.HeightMm = 0; p.GapXMm = 2; p.GapYMm = 0; p.MarginLeftMm = 0; p.MarginTopMm = 0; p.MarginRightMm = 0; p.MarginBottomMm = 0; }),
            ("Large address label", () => { p.LabelWidthMm = 50; p.LabelHeightMm = 25; p.Across = 2; p.Down = 1; p.WidthMm = 102; p.HeightMm = 0; p.GapXMm = 2; p.GapYMm = 0; p.MarginLeftMm = 0; p.MarginTopMm = 0; p.MarginRightMm = 0; p.MarginBottomMm = 0; }),
            ("Small address label", () => { p.LabelWidthMm = 38; p.LabelHeightMm = 25; p.Across = 3; p.Down = 1; p.WidthMm = 118; p.HeightMm = 0; p.GapXMm = 2; p.GapYMm = 0; p.MarginLeftMm = 0; p.MarginTopMm = 0; p.MarginRightMm = 0; p.MarginBottomMm = 0; }),
            ("Shipping label", () => { p.LabelWidthMm = 100; p.LabelHeightMm = 50; p.Across = 1; p.Down = 1; p.WidthMm = 100; p.HeightMm = 0; p.GapXMm = 0; p.GapYMm = 0; p.MarginLeftMm = 0; p.MarginTopMm = 0; p.MarginRightMm = 0; p.MarginBottomMm = 0; }),
            ("Europalette label", () => { p.LabelWidthMm = 38.1M; p.LabelHeightMm = 21.2M; p.Across = 5; p.Down = 13; p.WidthMm = 210; p.HeightMm = 297; p.GapXMm = 2.5M; p.GapYMm = 0; p.MarginLeftMm = 4.7M; p.MarginRightMm = 4.7M; p.MarginTopMm = 10.7M; p.MarginBottomMm = 10.7M; }),
            ("3 5/8 x 17/32 (20 per A4 SHEET)", () => { p.LabelWidthMm = 70; p.LabelHeightMm = 42.3M; p.Across = 3; p.Down = 7; p.WidthMm = 210; p.HeightMm = 297; p.GapXMm = 0; p.GapYMm = 0; p.MarginLeftMm = 0; p.MarginRightMm = 0; p.MarginTopMm = 0.4M; p.MarginBottomMm = 0.4M; }),
            ("105 x 29.7 mm (40 per A4 SHEET)", () => { p.LabelWidthMm = 52.5M; p.LabelHeightMm = 29.7M; p.Across = 4; p.Down = 10; p.WidthMm = 210; p.HeightMm = 297; p.GapXMm = 0; p.GapYMm = 0; p.MarginLeftMm = 0; p.MarginRightMm = 0; p.MarginTopMm = 0; p.MarginBottomMm = 0; }),
            ("3 7/8 x 13 18/32 (24 per A4 SHEET)", () => { p.LabelWidthMm = 64; p.LabelHeightMm = 33.9M; p.Across = 3; p.Down = 8; p.WidthMm = 210; p.HeightMm = 297; p.GapXMm = 2.5M; p.GapYMm = 0; p.MarginLeftMm = 6.5M; p.MarginRightMm = 6.5M; p.MarginTopMm = 13; p.MarginBottomMm = 13; }),
            ("A4", () => { p.WidthMm = 210; p.HeightMm = 297; }),
            ("Landscape A4", () => { p.WidthMm = 297; p.HeightMm = 210; }),
            ("A5", () => { p.WidthMm = 148; p.HeightMm = 210; }),
            ("Landscape A5", () => { p.WidthMm = 210; p.HeightMm = 148; }),
            ("Letter", () => { p.WidthMm = 216; p.HeightMm = 279; }),
            ("Thermal receipt 80 mm", () => { p.WidthMm = 80; p.HeightMm = 0; p.MarginLeftMm = 3; p.MarginRightMm = 3; p.MarginTopMm = 2; p.MarginBottomMm = 4; }),
            ("Thermal receipt 76 mm", () => { p.WidthMm = 76; p.HeightMm = 0; p.MarginLeftMm = 3; p.MarginRightMm = 3; p.MarginTopMm = 2; p.MarginBottomMm = 4; }),
            ("Thermal receipt 58 mm", () => { p.WidthMm = 58; p.HeightMm = 0; p.MarginLeftMm = 2; p.MarginRightMm = 2; p.MarginTopMm = 2; p.MarginBottomMm = 4; })
        ];
        // The list shows entries by name and maps the selected index back into presets, so the
        // array order is the list order.
        preset.ItemsSource = presets.Select(x => x.name).ToArray();
        // A preset overwrites only the page values it names and then refreshes every box. Picking
        // the entry that is already selected raises no change, so that entry cannot be reapplied
        // this way after manual edits.
        preset.SelectionChanged += (_, _) => { if (preset.SelectedIndex >= 0) { presets[preset.SelectedIndex].apply(); SetFields(); } };
        ComboBox font = new();
        string[] fonts = ["Arial", "Roboto", "Segoe UI"];
        font.ItemsSource = fonts;
        // The font list starts with no selection, so FontFamily changes only when the user picks a
        // font, and a stored font missing from the list stays as it is.
        font.SelectionChanged += (_, _) => { if (font.SelectedItem is string f) p.FontFamily = f; };
        CheckBox fill = new() { IsChecked = p.FillPage, Content = "Fit the picture to fill the whole page" };
        // Click updates FillPage, so only user clicks write it.
        fill.Click += (_, __) => p.FillPage = fill.IsChecked == true;
        StackPanel panel = new() { Margin = new global::Avalonia.Thickness(12), Spacing = 6 };
        // Copies are rounded half away from zero and clamped to 1..10: "2.5" gives 3, "0" gives 1
        // and "25" gives 10; the box keeps the typed text until SetFields runs again.
        panel.Children.Add(new WrapPanel { Children = { DesignerView.Captioned("Preset", preset), DesignerView.Captioned("Font", font), DesignerView.Captioned("Font size", Numeric(() => p.FontSizePt, v => p.FontSizePt = v)), DesignerView.Captioned("Copies", Numeric(() => (decimal)p.Copies, v => p.Copies = Math.Clamp((int)Math.Round(v, MidpointRounding.AwayFromZero), 1, 10))) } });
        // Columns and rows are rounded the same way and never go below 1, so "0" or "-3" gives 1.
        panel.Children.Add(new WrapPanel { Children = { DesignerView.Captioned("Square label width", Numeric(() => p.LabelWidthMm, v => p.LabelWidthMm = v)), DesignerView.Captioned("Square label height", Numeric(() => p.LabelHeightMm, v => p.LabelHeightMm = v)), DesignerView.Captioned("Columns", Numeric(() => (decimal)p.Across, v => p.Across = Math.Max(1, (int)Math.Round(v, MidpointRounding.AwayFromZero)))), DesignerView.Captioned("Rows", Numeric(() => (decimal)p.Down, v => p.Down = Math.Max(1, (int)Math.Round(v, MidpointRounding.AwayFromZero)))), DesignerView.Captioned("Distance X", Numeric(() => p.GapXMm, v => p.GapXMm = v)), DesignerView.Captioned("Distance Y", Numeric(() => p.GapYMm, v => p.GapYMm = v)) } });
        panel.Children.Add(new WrapPanel { Children = { DesignerView.Captioned("Custom width", Numeric(() => p.WidthMm, v => p.WidthMm = v)), DesignerView.Captioned("Custom height", Numeric(() => p.HeightMm, v => p.HeightMm = v)), DesignerView.Captioned("Top margin", Numeric(() => p.MarginTopMm, v => p.MarginTopMm = v)), DesignerView.Captioned("Bottom margin", Numeric(() => p.MarginBottomMm, v => p.MarginBottomMm = v)), DesignerView.Captioned("Left margin", Numeric(() => p.MarginLeftMm, v => p.MarginLeftMm = v)), DesignerView.Captioned("Right margin", Numeric(() => p.MarginRightMm, v => p.MarginRightMm = v)) } });
        panel.Children.Add(fill);
        panel.Children.Add(new TextBlock { Text = "All measurements are MILLIMETRES and the program adds nothing behind your back." });
        panel.Children.Add(new TextBlock { Text = "Slot width + gap X x columns must not exceed the width; the same rule applies to height - rows with gap Y - unless a bigger paper size is chosen. Sizes are millimetres by default, except Letter: the Letter preset sets 216 x 279 mm, which is 8.5 x 11 inches. Any margin squeezes the label on every side, so set them all to 0 when you do not want that." });
        panel.Children.Add(problems);
        Button cancel = new() { Content = "Cancel" };
        cancel.Click += (_, __) => w.Close();
        bool applied = false;
        // Only OK sets applied; Cancel or closing the window leaves it false, which triggers the
        // restore below.
        apply.Click += (_, __) => { applied = true; w.Close(); };
        panel.Children.Add(DesignerView.ButtonRow(cancel, apply));
        w.Content = panel;
        // This pushes the layout's stored page values into the boxes and recomputes problems,
        // which also decides whether OK starts enabled.
        SetFields();
        await w.ShowDialog(VisualRoot as Window);
        // Tuple deconstruction writes the snapshot back field by field, undoing edits made through
        // presets, boxes, the font list and the checkbox.
        if (!applied) (p.LabelWidthMm, p.LabelHeightMm, p.Across, p.Down, p.WidthMm, p.HeightMm, p.GapXMm, p.GapYMm, p.MarginLeftMm, p.MarginTopMm, p.MarginRightMm, p.MarginBottomMm, p.FontFamily, p.FontSizePt, p.Copies, p.FillPage) = saved;
    }
}
