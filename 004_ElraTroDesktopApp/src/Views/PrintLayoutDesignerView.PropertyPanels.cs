/*
 * Builds the designer's properties panel: one method fills _props with editors for the selected
 * layout element, another does the same for the active band, and two helpers show modal message
 * and yes/no dialogs. Each editor writes its value straight back through the view model, so the
 * panel keeps no state of its own beyond the controls it adds. Element edits go through _vm.Patch
 * with a lambda that sets one property, and band edits go through vm.Change with a lambda that
 * changes the layout by band index. Both methods only append to _props. Picking a picture and
 * removing a band are asynchronous and use the dialog helpers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ElraTro.Desktop.App.ViewModels;
using BranoRel.Application.Common;
using BranoRel.Application.Features.Designer.Layouts;

namespace ElraTro.Desktop.App.Views;

public sealed partial class PrintLayoutDesignerView : UserControl
{
    // -----------------------------------------------------------------
    //  Element properties
    // -----------------------------------------------------------------

    private void ElementProps(LayoutElement el, LayoutElementRef r)
    {
        // Maps the element type to the panel heading; any type not named here, including an
        // unknown one, falls through to "QR code".
        string Title() => el.Type switch
        {
            "text" => "Text / label", "field" => "Data field", "formula" => "Calculated field",
            "line" => "Line", "box" => "Box / rectangle", "image" => "Picture",
            "barcode" => "Barcode", _ => "QR code",
        };

        // These three buttons act on the view model's current selection rather than on el itself.
        // The variable named actions holds the bring-to-front button, and Reorder(true) moves
        // forward while Reorder(false) moves back.
        var actions = Btn("\u25b2", tip: "Bring to front");
        actions.Click += (_, _) => _vm.Reorder(true);
        var back = Btn("\u25bc", tip: "Send to back");
        back.Click += (_, _) => _vm.Reorder(false);
        var del = Btn("\U0001f5d1", tip: "Delete (Del)");
        del.Click += (_, _) => _vm.DeleteSelection();
        ((Panel)_props).Children.Add(new DockPanel { Children =
        {
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { actions, back, del },
                [DockPanel.DockProperty] = Dock.Right },
            new TextBlock { Text = Title(), FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center },
        } });

        ((Panel)_props).Children.Add(Caption("POSITION AND SIZE (mm)"));
        ((Panel)_props).Children.Add(Row(
            Labeled("X", NumberBox(el.X, v => _vm.Patch(e => e.X = v), 70)),
            Labeled("Y", NumberBox(el.Y, v => _vm.Patch(e => e.Y = v), 70)),
            Labeled("Width", NumberBox(el.W, v => _vm.Patch(e => e.W = v), 70)),
            Labeled("Height", NumberBox(el.H, v => _vm.Patch(e => e.H = v), 70))));

        // Worked out once up front so that the FONT section further down covers text, field and
        // formula elements alike, whatever content editors came before it.
        bool hasText = el.Type is "text" or "field" or "formula";
        if (el.Type == "text")
        {
            ((Panel)_props).Children.Add(Caption("CONTENT"));
            ((Panel)_props).Children.Add(TextBoxFor(el.Text, v => _vm.Patch(e => e.Text = v), multiline: true));
            ((Panel)_props).Children.Add(new TextBlock
            {
                Text = "Put fields inside the text with { }: e.g. Invoice No: {Doc.Number}, Date: {Doc.Date:dd-MM-yyyy}",
                FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap,
            });
        }
        // A field element reuses Text as the prefix and Suffix as the text after the value;
        // formula elements below use the same two properties the same way.
        if (el.Type == "field")
        {
            ((Panel)_props).Children.Add(Caption("CONTENT"));
            ((Panel)_props).Children.Add(FieldPicker(el.Field, r, v => _vm.Patch(e => e.Field = v)));
            ((Panel)_props).Children.Add(Labeled("Text before (prefix)", TextBoxFor(el.Text, v => _vm.Patch(e => e.Text = v), watermark: "e.g. GSTIN: ")));
            ((Panel)_props).Children.Add(Labeled("Text after (suffix)", TextBoxFor(el.Suffix, v => _vm.Patch(e => e.Suffix = v))));
        }
        if (el.Type == "formula")
        {
            ((Panel)_props).Children.Add(Caption("CALCULATION"));
            ((Panel)_props).Children.Add(FormulaBox(
                "Formula (Excel-style: + - * /, IF(), ROUND(), SUM([Item.Amount]), WORDS([Total.Grand]) …)",
                el.Formula, r, v => _vm.Patch(e => e.Formula = v),
                "e.g. ROUND([Item.Qty] * [Item.Rate], 2)"));
            ((Panel)_props).Children.Add(Labeled("Text before (prefix)", TextBoxFor(el.Text, v => _vm.Patch(e => e.Text = v))));
            ((Panel)_props).Children.Add(Labeled("Text after (suffix)", TextBoxFor(el.Suffix, v => _vm.Patch(e => e.Suffix = v))));
        }
        if (el.Type is "field" or "formula")
        {
            ((Panel)_props).Children.Add(Caption("NUMBER / DATE FORMAT"));
            // Index 0, the empty string, stands for automatic formatting and is shown as
            // "(automatic)". The combo's selected index maps straight back into this array, so the
            // displayed list must keep the same length and order.
            string[] formats = ["", "IN", "IN0", "IN3", "0.00", "0", "0.000", "#,##0.00", "0.00'%'", "dd-MM-yyyy", "dd/MM/yyyy", "dd-MMM-yyyy", "MMM-yyyy", "hh:mm tt"];
            var fmt = new ComboBox { ItemsSource = formats.Select(f => f.Length == 0 ? "(automatic)" : f).ToArray(), HorizontalAlignment = HorizontalAlignment.Stretch };
            // A null Format is looked up as "" and so selects "(automatic)". A stored format not
            // in the list gives -1, which leaves the combo blank and puts the value into the
            // custom box below; a listed format leaves the custom box empty. Example: Format "0.0"
            // gives -1, so the custom box shows "0.0".
            int match = Array.IndexOf(formats, el.Format ?? string.Empty);
            fmt.SelectedIndex = match;
            // The guard skips index -1, the no-selection state, which would otherwise index
            // outside formats.
            fmt.SelectionChanged += (_, _) => { if (fmt.SelectedIndex >= 0) _vm.Patch(e => e.Format = formats[fmt.SelectedIndex]); };
            ((Panel)_props).Children.Add(fmt);
            ((Panel)_props).Children.Add(Labeled("…or your own format", TextBoxFor(match < 0 ? el.Format : null,
                v => _vm.Patch(e => e.Format = v), watermark: "IN = 1,23,456.00 (Indian)")));
            ((Panel)_props).Children.Add(Check("Hide when zero or blank", el.HideWhenZero,
                v => _vm.Patch(e => e.HideWhenZero = v)));
        }
        if (el.Type is "barcode" or "qrcode")
        {
            ((Panel)_props).Children.Add(Caption(el.Type == "barcode" ? "BARCODE VALUE" : "QR CODE VALUE"));
            // The value source is derived from which properties are filled: a formula wins over a
            // field, and fixed text is the fallback. Example: Field "Item.Barcode" with Formula
            // null gives "field".
            string source = !string.IsNullOrEmpty(el.Formula) ? "formula"
                : !string.IsNullOrEmpty(el.Field) ? "field" : "text";
            ((Panel)_props).Children.Add(Choice(new[] { "field", "formula", "text" }, new[] { "A field", "A formula", "Fixed text" }, source,
                v => _vm.Patch(elx => { elx.Field = null; elx.Formula = null; })));
            // Only the one editor that matches the derived source is shown, so the properties of
            // the other sources stay hidden.
            if (source == "field") ((Panel)_props).Children.Add(FieldPicker(el.Field, r, v => _vm.Patch(e => e.Field = v)));
            else if (source == "formula") ((Panel)_props).Children.Add(FormulaBox("Formula",
                el.Formula, r, v => _vm.Patch(e => e.Formula = v),
                el.Type == "qrcode" ? "e.g. CONCAT(\"upi://pay?pa=shop@upi&am=\", [Total.Grand])" : "e.g. [Item.Barcode]"));
            else ((Panel)_props).Children.Add(TextBoxFor(el.Text, v => _vm.Patch(e => e.Text = v), watermark: "Fields can go inside { }"));
            // A null Symbology is shown as Code 128, the first choice.
            if (el.Type == "barcode")
            {
                ((Panel)_props).Children.Add(Labeled("Symbology", Choice(new[] { "code128", "ean13" },
                    new[] { "Code 128 (any text)", "EAN-13 (12 / 13 digits)" }, el.Symbology ?? "code128",
                    v => _vm.Patch(e => e.Symbology = v))));
                ((Panel)_props).Children.Add(Check("Print the value under the bars", el.ShowBarcodeText,
                    v => _vm.Patch(e => e.ShowBarcodeText = v)));
            }
        }
        // ImageData holds either the marker string "company-logo" or the Base64 text of a picked
        // file. Unticking the logo box sets it back to null.
        if (el.Type == "image")
        {
            ((Panel)_props).Children.Add(Caption("PICTURE"));
            ((Panel)_props).Children.Add(Check("Use the company logo", el.ImageData == "company-logo",
                v => _vm.Patch(e => e.ImageData = v ? "company-logo" : null)));
            // The file picker is offered only when the logo is not in use, so the two picture
            // sources never show together.
            if (el.ImageData != "company-logo")
            {
                var pick = Btn("Choose picture (under 400 KB)…");
                pick.Click += async (_, _) =>
                {
                    // The null-forgiving operator assumes the view is attached to a top-level
                    // window by the time the button is clicked.
                    var files = await TopLevel.GetTopLevel(this)!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        Title = "Choose a picture", AllowMultiple = false,
                        FileTypeFilter = [new FilePickerFileType("Pictures") { Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp"] }],
                    });
                    // A cancelled picker returns an empty list, and the element is left unchanged.
                    if (files.Count == 0) return;
                    try
                    {
                        // TryGetLocalPath can give null for a storage item without a local path.
                        // Bytes then stay null and the user sees the same size message as for an
                        // oversized file.
                        var path = files[0].TryGetLocalPath();
                        var bytes = path is not null ? await System.IO.File.ReadAllBytesAsync(path) : null;
                        // The limit is 400,000 bytes: a 399,999-byte file passes and a
                        // 400,001-byte file is refused.
                        if (bytes is null || bytes.Length > 400_000)
                        {
                            await MessageAsync("Picture too large", "Choose a picture under 400 KB."); return;
                        }
                        // Base64 grows the data by about a third, so a file at the 400,000-byte
                        // limit is stored as 533,336 characters.
                        _vm.Patch(e => e.ImageData = Convert.ToBase64String(bytes));
                    }
                    catch { }
                };
                ((Panel)_props).Children.Add(pick);
            }
        }
        if (hasText)
        {
            ((Panel)_props).Children.Add(Caption("FONT"));
            // The empty entry means "use the page font". A null FontFamily is matched as "" so it
            // selects that entry, and a null font size shows as 0.
            string[] fonts = ["", "Arial", "Calibri", "Segoe UI", "Tahoma", "Verdana", "Times New Roman", "Georgia", "Courier New", "Consolas", "Nirmala UI"];
            ((Panel)_props).Children.Add(Row(
                Labeled("Font", Choice(fonts, fonts.Select(f => f.Length == 0 ? "(page font)" : f).ToArray(),
                    el.FontFamily ?? string.Empty, v => _vm.Patch(e => e.FontFamily = v))),
                Labeled("Size pt", NumberBox(el.FontSizePt ?? 0, v => _vm.Patch(e => e.FontSizePt = v), 60))));
            ((Panel)_props).Children.Add(Row(
                Check("Bold", el.Bold, v => _vm.Patch(e => e.Bold = v)),
                Check("Italic", el.Italic, v => _vm.Patch(e => e.Italic = v)),
                Check("Underline", el.Underline, v => _vm.Patch(e => e.Underline = v))));
            ((Panel)_props).Children.Add(Row(
                Labeled("Align", Choice(["left", "center", "right"], ["Left", "Centre", "Right"], el.Align, v => _vm.Patch(e => e.Align = v))),
                Labeled("Vertical", Choice(["top", "middle", "bottom"], ["Top", "Middle", "Bottom"], el.VAlign, v => _vm.Patch(e => e.VAlign = v)))));
            ((Panel)_props).Children.Add(Check("Wrap long text onto more lines", el.Wrap,
                v => _vm.Patch(e => e.Wrap = v)));
            ((Panel)_props).Children.Add(ColorRow("Text colour", el.Color, v => _vm.Patch(e => e.Color = v)));
        }
        // Only lines get thickness and dash style; every other element type, text included, gets
        // the border and fill editors in the else branch.
        if (el.Type == "line")
        {
            ((Panel)_props).Children.Add(Caption("LINE"));
            ((Panel)_props).Children.Add(Row(
                Labeled("Thickness pt", NumberBox(el.LinePt, v => _vm.Patch(e => e.LinePt = v), 70)),
                Labeled("Style", Choice(["solid", "dashed", "dotted"], ["Solid", "Dashed", "Dotted"], el.LineStyle ?? "solid",
                    v => _vm.Patch(e => e.LineStyle = v)))));
            ((Panel)_props).Children.Add(new TextBlock { Text = "Height 0 = horizontal line; width 0 = vertical line.", FontSize = 11, Foreground = Muted });
            ((Panel)_props).Children.Add(ColorRow("Colour", el.Color, v => _vm.Patch(e => e.Color = v)));
        }
        else
        {
            ((Panel)_props).Children.Add(Caption("BORDER AND FILL"));
            ((Panel)_props).Children.Add(Row(
                Labeled("Border pt", NumberBox(el.BorderPt, v => _vm.Patch(e => e.BorderPt = v), 70)),
                Labeled("Sides", Choice(["all", "t", "b", "tb", "l", "r", "lr"], ["All sides", "Top", "Bottom", "Top and bottom", "Left", "Right", "Left and right"],
                    el.BorderSides ?? "all", v => _vm.Patch(e => e.BorderSides = v)))));
            ((Panel)_props).Children.Add(ColorRow("Border colour", el.BorderColor, v => _vm.Patch(e => e.BorderColor = v)));
            ((Panel)_props).Children.Add(ColorRow("Fill", el.Background, v => _vm.Patch(e => e.Background = v)));
        }

        ((Panel)_props).Children.Add(Caption("PRINT ONLY WHEN (optional)"));
        ((Panel)_props).Children.Add(FormulaBox("Condition", el.VisibleWhen, r, v => _vm.Patch(e => e.VisibleWhen = v),
            "e.g. [Total.IGST] > 0"));
    }

    // -----------------------------------------------------------------
    //  Band properties
    // -----------------------------------------------------------------

    private void BandProps()
    {
        // The lambdas below capture vm and the band index bi as they are when the panel is built,
        // so a rebuilt panel is needed once the active band changes.
        var vm = _vm;
        // ActivePart gives the band index and which part of it, header or body, is being edited.
        // An index outside the band list means nothing usable is selected, so only a hint is
        // shown.
        var (bi, part) = vm.ActivePart;
        if (bi < 0 || bi >= vm.Layout.Bands.Count)
        {
            ((Panel)_props).Children.Add(new TextBlock { Text = "Click a band or an element to see its properties.", Foreground = Muted, TextWrapping = TextWrapping.Wrap });
            return;
        }
        // The height editor below writes HeaderHeightMm for the header part and HeightMm for the
        // body, in both cases through SetBandHeight with the layout kind.
        var band = vm.Layout.Bands[bi];
        ((Panel)_props).Children.Add(new TextBlock { Text = BandTitle(band, part), FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap });
        // Label layouts stop after the title, so no size, source, width, move or remove controls
        // are shown for them.
        if (vm.IsLabel)
        {
            ((Panel)_props).Children.Add(new TextBlock
            {
                Text = "The label's size is set in Page set-up. Click an element to change it, or add fields from the left.",
                Foreground = Muted, TextWrapping = TextWrapping.Wrap,
            });
            // Returning here also hides the band condition and the move buttons for labels.
            return;
        }

        ((Panel)_props).Children.Add(Caption("SIZE"));
        ((Panel)_props).Children.Add(Labeled("Height mm", NumberBox(part == LayoutBandPart.Header ? band.HeaderHeightMm : band.HeightMm,
            v => vm.Change(l => PrintLayoutEditing.SetBandHeight(l, vm.Kind, bi, part, v)), 70)));

        // The detail band can also print rows that are not item lines: tells the
        // preview which rows to repeat, and therefore which {column} fields mean.
        if (band.Kind == "detail" && part == LayoutBandPart.Body)
        {
            ((Panel)_props).Children.Add(Labeled("One row for each", Choice(
                ["items", "ledgers", "hsn", "taxrates", "tenders"],
                ["Item lines", "Ledger lines", "HSN / tax summary", "Rate-wise tax (one row per GST rate)", "Payments (one row per tender)"],
                band.Source ?? "items", v => vm.Change(l => l.Bands[bi].Source = v))));
            ((Panel)_props).Children.Add(Check("Row grows for long item names", band.CanGrow,
                v => vm.Change(l => l.Bands[bi].CanGrow = v)));
            ((Panel)_props).Children.Add(Check("Shade every other row", band.ZebraRows,
                v => vm.Change(l => l.Bands[bi].ZebraRows = v)));
        }

        // Band width. Unticked, a band keeps the width stored with its design - which is
        // what a built-in format needs: it must print at its designed size, not stretch
        // to whatever width the chosen paper happens to be. Ticked, the band spans the
        // page, which is what a user wants when they draw their own design for paper
        // whose width they are entitled to know.
        if (part == LayoutBandPart.Body)
        {
            ((Panel)_props).Children.Add(Caption("PAGE WIDTH"));
            ((Panel)_props).Children.Add(Check("Stretch with the page width (fonts stay the same)", band.StretchToWidth,
                v => vm.Change(l =>
                {
                    // The flag is set before fitting. Unticking only clears the flag and leaves
                    // element positions where the earlier fit put them.
                    l.Bands[bi].StretchToWidth = v;
                    // Ticking it spreads what is already there - otherwise a stamp dropped
                    // at the left margin stays crammed left while the band claims the
                    // whole width. Fonts are untouched; only the margins move.
                    if (v) PrintLayoutEditing.FitBandToWidth(l, vm.Kind, bi);
                })));
            ((Panel)_props).Children.Add(Caption("Ticked: the band spans the page now and follows a new paper size."));

            // This button fits only the active band, through the view model; fitAll below covers
            // every band set to stretch.
            var fitBand = Btn("Fit this band to the page");
            ToolTip.SetTip(fitBand, "Stretches this band's elements so they span from the left margin to the right margin.");
            fitBand.Click += (_, _) => vm.FitActiveBandToWidth();
            var fitAll = Btn("Fit whole design");
            ToolTip.SetTip(fitAll, "Stretches every band set to stretch, together, so the design spans the page " +
                                   "(for a design made for narrower paper).");
            // Both fit buttons leave their work to the view model, so this panel does not change
            // element positions itself.
            fitAll.Click += (_, _) => vm.FitAllToWidth();
            ((Panel)_props).Children.Add(Row(fitBand, fitAll));

            ((Panel)_props).Children.Add(Caption("PRINT ONLY WHEN (optional)"));
            ((Panel)_props).Children.Add(FormulaBox("Condition", band.VisibleWhen, null, v => vm.Change(l => l.Bands[bi].VisibleWhen = v), "e.g. [Total.IGST] = 0"));
        }

        // Up is disabled on the first band and Down on the last. Example: with 3 bands and bi 2,
        // Up is enabled and Down is not.
        var up = Btn("\u25b2 Up");
        up.IsEnabled = bi > 0;
        // The move uses the view model's active band rather than the captured bi.
        up.Click += (_, _) => vm.MoveActiveBand(-1);
        var down = Btn("\u25bc Down");
        down.IsEnabled = bi < vm.Layout.Bands.Count - 1;
        down.Click += (_, _) => vm.MoveActiveBand(1);
        var rm = Btn("Remove band");
        // Remove is disabled when only one band is left, so the layout always keeps at least one
        // band.
        rm.IsEnabled = vm.Layout.Bands.Count > 1;
        rm.Click += async (_, _) =>
        {
            // The count covers both body and header elements. An empty band is removed without
            // asking, and a band with elements asks first.
            int count = band.Elements.Count + band.HeaderElements.Count;
            if (count > 0 && !await ConfirmAsync("Remove band",
                    $"Remove this band and its {count} element(s)?")) return;
            // This removes the view model's active band, which is expected to be the band this
            // panel was built for.
            vm.RemoveActiveBand();
        };
        ((Panel)_props).Children.Add(Row(up, down, rm));
    }

    // -----------------------------------------------------------------
    //  Small helpers
    // -----------------------------------------------------------------

    private Window? Owner => TopLevel.GetTopLevel(this) as Window;

    /// <summary>A message with an OK button, modal to the owner window (nothing without one).</summary>
    private async Task MessageAsync(string title, string message)
    {
        // Without an owner window the method returns at once and nothing is shown.
        if (Owner is null) return;
        var win = SmallWindow(title, 420);
        var ok = Btn("OK", primary: true);
        ok.Click += (_, _) => win.Close();
        win.Content = new StackPanel { Margin = new Thickness(18), Spacing = 14, Children =
        {
            new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            Row(ok),
        } };
        // ShowDialog blocks input to the owner until OK or the title bar closes the window.
        await win.ShowDialog(Owner);
    }

    private async Task<bool> ConfirmAsync(string title, string message)
    {
        // With no owner window the answer is taken as yes, so a caller such as band removal goes
        // ahead without asking.
        if (Owner is null) return true;
        // The result stays false unless Yes is clicked, so No and closing the window by the title
        // bar both count as no.
        bool ok = false;
        var win = SmallWindow(title, 420);
        var yes = Btn("Yes", primary: true);
        yes.Click += (_, _) => { ok = true; win.Close(); };
        var no = Btn("No");
        no.Click += (_, _) => win.Close();
        win.Content = new StackPanel { Margin = new Thickness(18), Spacing = 14, Children =
        {
            new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            Row(yes, no),
        } };
        // The result is read only after the dialog has closed, when the Yes handler has had its
        // chance to set it.
        await win.ShowDialog(Owner);
        return ok;
    }
}
