using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ElraTro.Desktop.App.Controls;
using ElraTro.Desktop.App.ViewModels;
using BranoRel.Application.Features.Designer.Layouts;

namespace ElraTro.Desktop.App.Views;

// Inspector (properties panel) and its editor controls.
public sealed partial class PrintLayoutDesignerView
{
    private List<DesignerFieldOption> FieldOptions(LayoutElementRef? r)
    {
        var (band, part) = r is { } a ? (a.Band, a.Part) : _vm.ActivePart;
        var scopes = PrintLayoutEditing.ScopesFor(_vm.Layout, _vm.Kind, band, part);
        return _vm.Fields.Where(f => scopes.Contains(f.Scope))
            .Select(f => new DesignerFieldOption(f.Key, f.Label + "  (" + f.Group + ")", f.Group, f)).ToList();
    }

    private void RenderProps()
    {
        _props.Children.Clear();
        if (_vm is null || !_vm.IsOpen) return;

        if (_vm.Selected is { } e)
        {
            ElementProps(e, _vm.Selection[0]);
        }
        else if (_vm.Selection.Count > 1)
        {
            _props.Children.Add(new TextBlock { Text = $"{_vm.Selection.Count} elements selected", FontWeight = FontWeight.Bold });
            _props.Children.Add(new TextBlock
            {
                Text = "Use the align buttons above, or change all of them at once:", TextWrapping = TextWrapping.Wrap,
                Foreground = Muted,
            });
            var many = new WrapPanel();
            (string c, Action<LayoutElement> act)[] ops =
            {
                ("Bold", e => e.Bold = true), ("Not bold", e => e.Bold = false),
                ("Left", e => e.Align = "left"), ("Right", e => e.Align = "right"),
            };
            foreach (var (c, act) in ops)
            {
                var b = Btn(c, false, null);
                b.Margin = new Thickness(0, 0, 4, 4);
                b.Click += (_, _) => _vm.Patch(act);
                many.Children.Add(b);
            }
            var del = Btn("Delete", false, null);
            del.Click += (_, _) => _vm.DeleteSelection();
            many.Children.Add(del);
            _props.Children.Add(many);
        }
        else
        {
            BandProps();
        }

        // Which documents print with this layout by default.
        if (_vm.Summary is { DefaultFor: { Count: > 0 } defaults })
        {
            _props.Children.Add(Caption("PRINTS BY DEFAULT FOR"));
            _props.Children.Add(new TextBlock { Text = string.Join(", ", defaults), TextWrapping = TextWrapping.Wrap });
        }
    }

    private static string Num(decimal v) => v.ToString("0.##", Inv);

    // A numeric text box, because sizes must not be clamped while typing and a failed parse
    // must never zero the field. `commit` receives only a number that actually parsed.
    private TextBox NumberBox(decimal value, Action<decimal> commit, double width = 70)
    {
        var t = new TextBox { Text = Num(value), Width = width };
        void commitIt()
        {
            if (decimal.TryParse(t.Text?.Trim(), System.Globalization.NumberStyles.Float, Inv, out var n)) commit(n);
            else t.Text = Num(value); // restore — an invalid number is rejected, never zeroed
        }
        t.LostFocus += (_, _) => commitIt();
        t.KeyDown += (_, k) => { if (k.Key == Avalonia.Input.Key.Enter) commitIt(); };
        return t;
    }

    // A text property that commits on focus loss — it never changes the element while the user
    // is still typing.
    private TextBox TextBoxFor(string value, Action<string> commit, bool multiline = false, string watermark = null)
    {
        var t = new TextBox { Text = value ?? string.Empty, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multiline ? 54 : 0, Watermark = watermark };
        t.LostFocus += (_, _) => commit(t.Text ?? string.Empty);
        if (!multiline) t.KeyDown += (_, k) => { if (k.Key == Avalonia.Input.Key.Enter) commit(t.Text ?? string.Empty); };
        return t;
    }

    private static Control Labeled(string label, Control c)
    {
        return new StackPanel { Spacing = 2, Children = { new TextBlock { Text = label, FontSize = 11, Foreground = Muted }, c } };
    }

    private static Control Row(params Control[] cs)
    {
        var p = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, -8, -6) };
        foreach (var c in cs) p.Children.Add(new Border { Child = c, Margin = new Thickness(0, 0, 8, 6) });
        return p;
    }

    private CheckBox Check(string text, bool value, Action<bool> set)
    {
        var c = new CheckBox { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, IsChecked = value };
        c.IsCheckedChanged += (_, _) => set(c.IsChecked == true);
        return c;
    }

    private ComboBox Choice(string[] values, string[] labels, string current, Action<string> set)
    {
        var c = new ComboBox { ItemsSource = labels, SelectedIndex = Math.Max(0, Array.IndexOf(values, current)), HorizontalAlignment = HorizontalAlignment.Stretch };
        c.SelectionChanged += (_, __) => { if (c.SelectedIndex >= 0 && values[c.SelectedIndex] != current) set(values[c.SelectedIndex]); };
        return c;
    }

    // Find a field by searching Key, Name or Group instead of scrolling through the whole list.
    private Control FieldPicker(string current, LayoutElementRef r, Action<string> set)
    {
        var options = FieldOptions(r);
        var box = new SearchComboBox
        {
            ItemsSource = options, DisplayMember = nameof(DesignerFieldOption.Name), SearchMembers = "Key,Group",
            PlaceholderText = "Search a field", SelectedItem = options.FirstOrDefault(o => o.Key == current),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        box.PropertyChanged += (_, e) =>
        {
            if (e.Property == SearchComboBox.SelectedItemProperty && box.SelectedItem is DesignerFieldOption o && o.Key != current) set(o.Key);
        };
        return box;
    }

    // Formula with field picker, function picker and validation. A valid parse is what
    // may be saved, so the result line never claims success for a half-typed expression.
    private Control FormulaBox(string label, string value, LayoutElementRef? r, Action<string> set, string watermark)
    {
        var box = new TextBox
        {
            Text = value ?? string.Empty, AcceptsReturn = false, TextWrapping = TextWrapping.Wrap, Watermark = watermark, MinHeight = 40,
            FontFamily = new FontFamily("Consolas, Courier New, monospace"),
        };
        var result = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
        void check()
        {
            // The shared designer grammar checks the formula (the preview is the server's, on Check).
            var ok = BranoRel.Application.Features.Designer.Expressions.DesignerExpression.TryParse(box.Text ?? string.Empty, out _, out var error);
            result.Text = ok ? "= ✓" : $"✗ {error}";
            result.Foreground = ok ? Muted : Brushes.Firebrick;
        }
        box.LostFocus += (_, _) => { set(box.Text ?? string.Empty); check(); }; // never validate/save on every key
        box.KeyDown += (_, k) => { if (k.Key == Avalonia.Input.Key.Enter) { set(box.Text ?? string.Empty); check(); } };
        // Drop at the caret, not at the end.
        var fieldPick = new SearchComboBox { ItemsSource = FieldOptions(r), DisplayMember = nameof(DesignerFieldOption.Name), SearchMembers = "Key,Group", PlaceholderText = "Insert field", Width = 150 };
        fieldPick.PropertyChanged += (_, e) =>
        {
            if (e.Property != SearchComboBox.SelectedItemProperty || fieldPick.SelectedItem is not DesignerFieldOption o) return;
            var (at, end) = (box.SelectionStart, box.SelectionEnd);
            var (s, en) = (Math.Min(at, end), Math.Max(at, end));
            box.Text = (box.Text ?? "")[..s] + "[" + o.Key + "]" + (box.Text ?? "")[en..];
            box.CaretIndex = s + o.Key.Length + 2;
            fieldPick.SelectedItem = null;
            set(box.Text); check();
        };

        // Browse available functions and insert them.
        var fn = new ComboBox { ItemsSource = _vm.Functions, PlaceholderText = "Function", Width = 100 };
        fn.SelectionChanged += (_, __) =>
        {
            if (fn.SelectedItem is not string name) return;
            box.Text = (box.Text ?? "") + name + "()";
            box.CaretIndex = box.Text.Length - 1;
            fn.SelectedIndex = -1;
            set(box.Text);
            check();
        };

        // A check that the formula is valid without also passing it on anywhere.
        var check2 = Btn("Check", false, null); check2.Click += (_, __) => check();

        var col = new StackPanel { Spacing = 4, Children = { new TextBlock { Text = label, FontSize = 11, Foreground = Muted }, box, Row(fieldPick, fn, check2), result } };
        return col;
    }

    // Color as a text box with a palette and a swatch. A value the palette does not
    // contain still survives as typed.
    private Control ColorRow(string label, string value, Action<string> set)
    {
        var t = new TextBox { Text = value ?? string.Empty, Width = 90, Watermark = "#000000" };
        void commit()
        {
            var text = t.Text?.Trim() ?? string.Empty;
            set(text);
        }
        t.LostFocus += (_, _) => commit();
        t.KeyDown += (_, k) => { if (k.Key == Avalonia.Input.Key.Enter) commit(); };
        var swatch = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(3), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Background = ColorBrush(value, Brushes.Transparent) };
        var palette = new WrapPanel();
        string[] colors = ["#000000", "#444444", "#888888", "#FFFFFF", "#B42318", "#1976D2", "#067647", "#F79009", "#6A1B9A", "#EEF2F7"];
        foreach (var c in colors)
        {
            var b = new Border { Width = 16, Height = 16, Margin = new Thickness(0, 0, 3, 3), Background = ColorBrush(c, Brushes.Transparent),
                BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Cursor = new Cursor(StandardCursorType.Hand) };
            b.PointerPressed += (_, __) => { t.Text = c; set(c); };
            palette.Children.Add(b);
        }
        return new StackPanel { Spacing = 2, Children = { new TextBlock { Text = label, FontSize = 11, Foreground = Muted }, Row(swatch, t), palette } };
    }
}
