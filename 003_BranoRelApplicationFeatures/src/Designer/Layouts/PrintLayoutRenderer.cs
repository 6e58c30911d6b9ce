/*
 * Checks a print layout and renders it to printable HTML, either as flowing documents or as sheets
 * of labels. RenderDocuments calls Paginate for each document, which stacks bands onto pages as
 * placements and breaks pages by band height and estimated row height. Pages are written only
 * after all of them exist, so PageScope can supply page numbers and counts. With FillPage,
 * FillToBottom stretches the last table down to the page footer using FillerElements. RenderLabels
 * places each record's Label band into a grid cell. Validate only returns problem messages.
 */
using System.Globalization;
using BranoRel.Application.Features.Designer.Barcodes;
using BranoRel.Application.Features.Designer.Expressions;

namespace BranoRel.Application.Features.Designer.Layouts;

// ── The custom page / label engine ──────────────────────────────────────────────────
//
// A layout is a list of bands, laid out on the page in their order:
//
//   pageHeader   — repeated at the top of every page
//   detail       — once per row of its source, its column header repeated after a break
//   other bands  — once, where they fall in the order
//   pageFooter   — repeated at the bottom of every page
//
// A barcode-label layout prints one label per record, N across × M down per sheet.

/// <summary>Turns a print layout + its data into the pages that get printed.</summary>
public static partial class PrintLayoutRenderer
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Points to millimetres, one point being 1/72 inch: 1 pt × 0.3528 ≈ 0.353 mm.
    /// </summary>
    private const decimal PtToMm = 0.3528m;
    private const int MaxPages = 500;   // guard against an absurd layout

    // ── Validation ──────────────────────────────────────────────────────────────────
    public static List<string> Validate(PrintLayoutDefinition layout, string kind)
    {
        // Every problem is collected and returned; an empty list means the layout passed.
        var p = new List<string>();
        var pg = layout.Page;

        if (pg.WidthMm < 20 || pg.WidthMm > 1000)            p.Add("Paper width must be between 20 and 1000 mm.");
        // A height of 0 stands for a continuous roll, so only a non-zero height is range-checked.
        if (pg.HeightMm != 0 && (pg.HeightMm < 10 || pg.HeightMm > 2000))
                                                             p.Add("Paper height must be 0 (continuous roll) or between 10 and 2000 mm.");
        if (pg.MarginLeftMm < 0 || pg.MarginRightMm < 0 || pg.MarginTopMm < 0 || pg.MarginBottomMm < 0)
                                                             p.Add("Margins cannot be negative.");
        if (pg.MarginLeftMm + pg.MarginRightMm >= pg.WidthMm)
                                                             p.Add("The left and right margins leave no room on the paper.");
        if (pg.FontSizePt is < 4 or > 72)                    p.Add("The font size must be between 4 and 72 pt.");

        if (kind == PrintLayoutKinds.BarcodeLabel)
        {
            if (pg.LabelWidthMm is < 5 or > 500 || pg.LabelHeightMm is < 5 or > 500)
                                                             p.Add("A label must be 5 - 500 mm wide and high.");
            if (pg.Across is < 1 or > 20) p.Add("Labels across must be 1 - 20.");
            if (pg.Down   is < 1 or > 50) p.Add("Labels down must be 1 - 50.");
            if (pg.GapXMm < 0 || pg.GapYMm < 0) p.Add("Gaps between labels cannot be negative.");

            // The sheet width counts the left margin, the labels and the gaps between them, but no
            // right margin, and allows 0.5 mm of slack. Example: a 5 mm margin and 3 labels of 30
            // mm with 2 mm gaps need 5 + 90 + 4 = 99 mm, which fits 100 mm paper.
            decimal sheet = pg.MarginLeftMm + pg.Across * pg.LabelWidthMm + (pg.Across - 1) * pg.GapXMm;
            if (sheet > pg.WidthMm + 0.5m)
                p.Add($"{pg.Across} label(s) across need {sheet:0.#} mm but the paper is {pg.WidthMm:0.#} mm wide.");
            // The rows going down are checked only on cut sheets, since a roll has no fixed
            // height.
            if (pg.HeightMm > 0)
            {
                decimal height = pg.MarginTopMm + pg.Down * pg.LabelHeightMm + (pg.Down - 1) * pg.GapYMm;
                if (height > pg.HeightMm + 0.5m)
                    p.Add($"{pg.Down} label row(s) need {height:0.#} mm but the paper is {pg.HeightMm:0.#} mm high.");
            }
            if (!layout.Bands.Any(b => b.Kind == BandKinds.Label)) p.Add("The layout has no Label band.");
        }
        else if (!layout.Bands.Any()) p.Add("The layout has no bands.");

        if (layout.Bands.Count > 30) p.Add("At most 30 bands.");
        int elements = 0;
        foreach (var b in layout.Bands)
        {
            if (!BandKinds.All.Contains(b.Kind)) p.Add($"Unknown band \"{b.Kind}\".");
            if (b.HeightMm is < 0 or > 2000) p.Add($"The {BandName(b)} band height must be 0 - 2000 mm.");
            if (b.Kind == BandKinds.Detail && !string.IsNullOrEmpty(b.Source)
                && !DetailSources.All.Contains(b.Source.ToLowerInvariant()))
                                                             p.Add($"Unknown detail source \"{b.Source}\".");
            CheckFormula(b.VisibleWhen, $"{BandName(b)} band \"Print only when\"", p);

            // A detail band's column-header elements are checked and counted together with its row
            // elements.
            foreach (var el in b.Elements.Concat(b.HeaderElements))
            {
                elements++;
                string where = $"{BandName(b)} band, {ElementName(el)}";
                if (!ElementTypes.All.Contains(el.Type)) p.Add($"{where}: unknown element type \"{el.Type}\".");
                if (el.W < 0 || el.H < 0 || el.W > 2000 || el.H > 2000) p.Add($"{where}: size must be 0 - 2000 mm.");
                if (el.Type == ElementTypes.Field   && string.IsNullOrWhiteSpace(el.Field))   p.Add($"{where}: choose the field to print.");
                if (el.Type == ElementTypes.Formula && string.IsNullOrWhiteSpace(el.Formula)) p.Add($"{where}: write the formula.");
                if (el.Type is ElementTypes.Formula or ElementTypes.Barcode or ElementTypes.QrCode)
                    CheckFormula(el.Formula, where, p);
                CheckFormula(el.VisibleWhen, $"{where} \"Print only when\"", p);

                // An empty image and the company-logo marker are allowed. Anything else must pass
                // the same data: URI check the renderer uses.
                if (el.Type == ElementTypes.Image && !string.IsNullOrEmpty(el.ImageData)
                    && el.ImageData != "company-logo" && SafeImage(el.ImageData) is null)
                    p.Add($"{where}: the picture must be a PNG, JPEG, GIF or SVG under 400 KB.");
            }
        }
        // The element limit counts across all bands, header elements included.
        if (elements > 600) p.Add("At most 600 elements in a layout.");
        return p;
    }

    private static void CheckFormula(string? formula, string where, List<string> problems)
    {
        if (string.IsNullOrWhiteSpace(formula)) return;
        if (!DesignerExpression.TryParse(formula, out _, out string error))
            problems.Add($"{where}: {error}");
    }

    private static string BandName(LayoutBand b) => b.Kind switch
    {
        BandKinds.PageHeader => "Page Header",
        BandKinds.Header     => "Header",
        BandKinds.Detail     => $"Detail ({b.Source ?? "items"})",
        BandKinds.Footer     => "Footer",
        BandKinds.PageFooter => "Page Footer",
        BandKinds.Label      => "Label",
        _                    => b.Kind,
    };

    private static string ElementName(LayoutElement e) => e.Type switch
    {
        ElementTypes.Field => $"field {e.Field}",
        ElementTypes.Text  => $"text \"{Truncate(e.Text, 20)}\"",
        _                  => e.Type,
    };

    private static string Truncate(string? s, int n) => s is null ? string.Empty : (s.Length <= n ? s : s[..n] + "…");

    // ── The document ────────────────────────────────────────────────────────────────

    /// <summary>Render a print for one or more records, all with the same layout.</summary>
    public static string RenderDocuments(PrintLayoutDefinition layout,
        IReadOnlyList<DesignerDocumentData> documents, string title, string? companyLogo)
    {
        var p = layout.Page;
        // A page height of zero or less switches to a continuous roll, where each page is as tall
        // as its content.
        bool continuous = p.HeightMm <= 0;

        // Flow every document to pages first: the page count is needed by the
        // paging fields before anything is written.
        var pages = new List<(PageBuild Page, decimal HeightMm, int Copy, int OfCopies)>();
        foreach (var doc in documents)
        {
            // The document scope holds its header fields plus one row scope per item, which
            // formulas can reach through Rows.
            var docScope = new DesignerScope(doc.Fields, doc.Items.Select(r => (IDesignerScope)new DesignerScope(r)).ToList());
            var built = Paginate(layout, doc, docScope, continuous);

            // p.Copies is copies of each document, 1 - 5.
            int copies = Math.Clamp(p.Copies, 1, 5);
            // Copies repeat the document's pages back to back. The third tuple value is the page
            // number within one copy, and the fourth is the document's page count, so paging
            // restarts for every copy and every document.
            for (int c = 0; c < copies; c++)
                for (int i = 0; i < built.Count; i++)
                    pages.Add((built[i].Page, built[i].HeightMm, i + 1, built.Count));

            // The limit is checked after each document, so a long run stops as soon as it passes
            // 500 pages.
            if (pages.Count > MaxPages)
                throw new PrintLayoutException($"The print would be more than {MaxPages} pages.");
        }

        // On a roll, the @page height is the tallest page, or 50 mm when no document produced a
        // page.
        var html = Head(title, p, continuous
            ? (pages.Count == 0 ? 50m : pages.Max(x => x.HeightMm))
            : p.HeightMm, layout);
        foreach (var (build, height, copy, copies) in pages)
        {
            html.Append(CultureInfo.InvariantCulture,
                $"<div class=\"pg\" style=\"width:{Mm(p.WidthMm)};height:{Mm(continuous ? height : p.HeightMm)}\">");
            foreach (var item in build.Items)
            {
                // paging fields are known only now, when the whole document is laid out
                var pageScope = new PageScope(item.Scope, copy, copies);
                html.Append(CultureInfo.InvariantCulture,
                    $"<div class=\"band{(item.Zebra ? " zebra" : string.Empty)}\" style=\"top:{Mm(item.Top)};left:0;width:{Mm(p.WidthMm)};height:{Mm(item.Height)}\">");

                // a row that grew passes its growth on to its cells
                decimal dy = ReferenceEquals(item.Elements, item.Band.Elements) ? item.Height - item.Band.HeightMm : 0m;
                // Placements that use the band's own element list get dy, which is non-zero only
                // for a detail row that grew. Column headers and fillers carry other lists and get
                // 0. Every element is also shifted right by the left margin.
                foreach (var el in item.Elements) AppendElement(html, el, pageScope, p, companyLogo, p.MarginLeftMm, dy);
                html.Append("</div>");
            }
            html.Append("</div>");
        }
        html.Append("</body></html>");
        return html.ToString();
    }

    private static List<(PageBuild Page, decimal HeightMm)> Paginate(PrintLayoutDefinition layout, DesignerDocumentData doc,
        IDesignerScope docScope, bool continuous)
    {
        var p = layout.Page;
        // Label bands belong to label sheets and are left out of the document flow.
        var bands = layout.Bands.Where(b => b.Kind != BandKinds.Label).ToList();

        // working height of each page
        var pageHeader = bands.Where(b => b.Kind == BandKinds.PageHeader && Visible(b.VisibleWhen, docScope)).ToList();
        // Page header and footer visibility is decided once per document, against the document
        // scope, not once per page.
        var pageFooter = bands.Where(b => b.Kind == BandKinds.PageFooter && Visible(b.VisibleWhen, docScope)).ToList();
        decimal pfHeight = pageFooter.Sum(b => b.HeightMm);

        // bottom is where the page body ends, above the page footers; on a roll the body never
        // runs out of room.
        decimal top = p.MarginTopMm, bottom = continuous ? decimal.MaxValue : p.HeightMm - p.MarginBottomMm - pfHeight;
        var pages = new List<(PageBuild, decimal)>();
        PageBuild page = null!;
        decimal y = 0;

        void startPage()
        {
            page = new PageBuild();
            y = top;
            // Page headers stack down from the top margin. They carry Order -1, so FillToBottom
            // never moves them.
            foreach (var h in pageHeader) { page.Items.Add(new(h, h.Elements, docScope, y, h.HeightMm, false)); y += h.HeightMm; }
        }
        void finish()
        {
            // On cut sheets the footers sit at a fixed place above the bottom margin; on a roll
            // they follow straight after the content.
            decimal footY = continuous ? y : p.HeightMm - p.MarginBottomMm - pfHeight;
            foreach (var f in pageFooter) { page.Items.Add(new(f, f.Elements, docScope, footY, f.HeightMm, false)); footY += f.HeightMm; }
            // A roll page ends at the last footer plus the bottom margin, while a cut page is
            // always the paper height.
            pages.Add((page, continuous ? footY + p.MarginBottomMm : p.HeightMm));
        }
        void BreakIfNeeded(decimal height, Action? afterBreak = null)
        {
            // There is no break on a roll, when the block fits within 0.01 mm of slack, or when
            // only page headers are on the page so far. That last rule makes a block taller than a
            // page print on its own page instead of breaking forever. Example: with bottom at 280
            // and y at 270, a 15 mm row reaches 285 > 280.01, so the page breaks.
            if (continuous || y + height <= bottom + 0.01m || y <= top + pageHeader.Sum(b => b.HeightMm) + 0.01m) return;
            finish();
            if (pages.Count > MaxPages)
                throw new PrintLayoutException($"The print would be more than {MaxPages} pages.");
            startPage();
            // afterBreak lets a detail band repeat its column header at the top of the new page.
            afterBreak?.Invoke();
        }

        startPage();
        int resumedAt = -1;   // the first detail band that printed rows
        for (int order = 0; order < bands.Count; order++)
        {
            var band = bands[order];
            if (band.Kind is BandKinds.PageHeader or BandKinds.PageFooter) continue;
            if (!Visible(band.VisibleWhen, docScope)) continue;

            if (band.Kind == BandKinds.Detail)
            {
                var rows = doc.RowsOf(band.Source);
                if (rows.Count == 0) continue;                                // no items → the band is omitted
                // Each row scope wraps one row and can also reach the document's rows and fields.
                var scopes = rows.Select(r => (IDesignerScope)new DesignerScope(r, docScope.Rows, docScope)).ToList();
                decimal first = RowHeight(band, scopes[0], p);
                // The header and the first row are tested together, so a column header is never
                // left alone at the foot of a page.
                BreakIfNeeded(first + band.HeaderHeightMm);
                DetailHeader();
                for (int i = 0; i < scopes.Count; i++)
                {
                    decimal h = i == 0 ? first : RowHeight(band, scopes[i], p);
                    BreakIfNeeded(h, DetailHeader);
                    // Zebra shading falls on the rows at odd indexes, which are the second, fourth
                    // and so on.
                    page.Items.Add(new(band, band.Elements, scopes[i], y, h, band.ZebraRows && i % 2 == 1, order));
                    y += h;
                }
                // Only the first detail band that had rows is remembered, and it is the one
                // FillPage stretches.
                if (resumedAt < 0) resumedAt = order;
            }
            else
            {
                BreakIfNeeded(band.HeightMm);
                page.Items.Add(new(band, band.Elements, docScope, y, band.HeightMm, false, order));
                y += band.HeightMm;
            }

            // Repeats the current band's column header. It adds nothing when the header has no
            // height or no elements.
            void DetailHeader()
            {
                if (band.HeaderHeightMm <= 0 || band.HeaderElements.Count == 0) return;
                page.Items.Add(new(band, band.HeaderElements, docScope, y, band.HeaderHeightMm, false, order));
                y += band.HeaderHeightMm;
            }
        }

        // With FillPage, the table on the last page runs down to the page footer:
        // the bands after it move down and the gap gets the table's ruling.
        if (p.FillPage && !continuous && resumedAt >= 0)
            FillToBottom(page, bands[resumedAt], resumedAt, docScope, y, bottom);

        // The last page's footers are added only after FillToBottom, so they are not among the
        // placements it shifts.
        finish();
        return pages;
    }

    /// <summary>Grow the last page out so its live body reaches <paramref name="bottom"/>,
    /// by extending the given detail band.</summary>
    private static void FillToBottom(PageBuild page, LayoutBand main, int mainOrder,
        IDesignerScope docScope, decimal y, decimal bottom)
    {
        // shortfall is the empty space between the end of the body and the page footers. Below
        // 0.01 mm, nothing changes.
        decimal shortfall = bottom - y;
        if (shortfall <= 0.01m) return;

        // everything after the main band slides down by the shortfall
        for (int i = 0; i < page.Items.Count; i++)
            if (page.Items[i].Order > mainOrder)
                page.Items[i] = page.Items[i] with { Top = page.Items[i].Top + shortfall };

        // Finds the last row of the main band on this page. Its column-header placements use a
        // different element list and are passed over.
        var ground = page.Items.LastOrDefault(i => i.Order == mainOrder && ReferenceEquals(i.Elements, main.Elements));
        // With no row of that band on the page, no filler is added.
        if (ground is null) return;

        var fillers = FillerElements(main, shortfall);
        if (fillers.Count == 0) return;

        // The filler starts where that row ends and is inserted straight after it. It takes the
        // band's order, so the slide above does not move it.
        decimal fillTop = ground.Top + ground.Height;
        int after = page.Items.IndexOf(ground) + 1;
        page.Items.Insert(after, new(main, fillers, docScope, fillTop, shortfall, false, mainOrder));
    }

    /// <summary>The visible ruling inside a band, as an element to print in the gap:
    /// each table cell that is ruled, and a vertical line or box that runs the
    /// full height of the band. Content text is never repeated.</summary>
    internal static List<LayoutElement> FillerElements(LayoutBand band, decimal height)
    {
        var fillers = new List<LayoutElement>();
        foreach (var e in band.Elements)
        {
            // Elements with a Print-only-when condition are never copied into the filler.
            if (!string.IsNullOrWhiteSpace(e.VisibleWhen)) continue;
            // An element spans the band when it starts at the top and reaches the bottom, each
            // within 0.05 mm.
            bool spansHeight = e.Y <= 0.05m && e.Y + e.H >= band.HeightMm - 0.05m;
            if (e.Type is ElementTypes.Text or ElementTypes.Field or ElementTypes.Formula && e.BorderPt > 0 && spansHeight)
            {
                // The top side is dropped, so the filler continues only the left, right and bottom
                // rules: tlbr becomes lbr, and t alone gives no filler. The filler is an empty
                // text element, so no content is repeated.
                string sides = new(((string.IsNullOrWhiteSpace(e.BorderSides) ? "tlbr" : e.BorderSides.ToLowerInvariant()))
                    .Where(c => c is 'l' or 'b' or 'r').ToArray());
                if (sides.Length > 0)
                    fillers.Add(new LayoutElement
                    {
                        Id = e.Id, Type = ElementTypes.Text, Text = string.Empty,
                        X = e.X, Y = 0, W = e.W, H = height,
                        BorderPt = e.BorderPt, BorderSides = sides, BorderColor = e.BorderColor,
                    });
            }
            else if ((e.Type == ElementTypes.Line && e.H > e.W)      // a vertical divider
                  || (e.Type == ElementTypes.Box && spansHeight))    // a column ruling
            {
                // Lines and boxes are copied through a JSON round trip, so setting Y and H below
                // changes only the copy and not the band's element.
                var copy = PrintLayoutDefinition.Parse(new PrintLayoutDefinition
                    { Bands = { new LayoutBand { Elements = { e } } } }.ToJson())!.Bands[0].Elements[0];
                copy.Y = 0; copy.H = height;
                fillers.Add(copy);
            }
        }
        return fillers;
    }

    /// <summary>A row that grows so a long value is not cut off, when its band can grow.</summary>
    private static decimal RowHeight(LayoutBand band, IDesignerScope scope, PageSetup p)
    {
        // Without CanGrow, every row is exactly the band height.
        decimal h = band.HeightMm;
        if (!band.CanGrow) return h;
        foreach (var e in band.Elements)
        {
            // Only visible, wrapping text-like elements that have a value and are more than 2 mm
            // wide can make a row taller.
            if (!e.Wrap || e.Type is not (ElementTypes.Text or ElementTypes.Field or ElementTypes.Formula)) continue;
            if (!Visible(e.VisibleWhen, scope)) continue;
            string value = Value(e, scope);
            if (string.IsNullOrEmpty(value) || e.W <= 2) continue;
            decimal sizePt = e.FontSizePt ?? p.FontSizePt;
            decimal charMm = sizePt * PtToMm * 0.5m;              // a generous average character width
            decimal lineMm = sizePt * PtToMm * 1.2m;
            int perLine = Math.Max(1, (int)Math.Floor((e.W - 1) / charMm));
            // Each part of a multi-line value counts as at least one line, even when it is empty.
            int lines = value.Split('\n').Sum(part => Math.Max(1, (int)Math.Ceiling((decimal)part.Length / perLine)));
            decimal needed = e.Y + lines * lineMm + 0.6m;
            if (needed > h) h = needed;
        }
        // A row never grows beyond 1000 mm.
        return Math.Min(h, 1000);
    }

    /// <summary>A label sheet: one label per record, N across × M down, repeating the
    /// sheet; on a continuous roll each sheet is one row of labels.</summary>
    public static string RenderLabels(PrintLayoutDefinition layout,
        IReadOnlyList<DesignerDocumentData> labels, string title, string? companyLogo)
    {
        var p = layout.Page;
        // Only the first Label band is used.
        var band = layout.Bands.FirstOrDefault(b => b.Kind == BandKinds.Label)
                   ?? throw new PrintLayoutException("The layout has no Label band.");
        int across = Math.Clamp(p.Across, 1, 20);
        bool continuous = p.HeightMm <= 0;                        // 0 = a continuous roll
        // A roll prints one row of labels per sheet, and each sheet is the label height plus the
        // top and bottom margins.
        int down = continuous ? 1 : Math.Clamp(p.Down, 1, 50);
        int perSheet = across * down;

        decimal sheetHeight = continuous ? p.MarginTopMm + p.LabelHeightMm + p.MarginBottomMm
            : p.HeightMm;
        // This is a rounding-up division: 25 labels at 3 across × 8 down (24 per sheet) need 2
        // sheets. No labels means no sheets, so only the empty body is written.
        int sheets = (labels.Count + perSheet - 1) / perSheet;
        if (sheets > 2000)
            throw new PrintLayoutException("Too many labels in one print (at most " + (2000 * perSheet) + ").");

        var html = Head(title, p, sheetHeight, layout, labelSheet: true);
        for (int s = 0; s < sheets; s++)
        {
            html.Append(CultureInfo.InvariantCulture,
                $"<div class=\"pg\" style=\"width:{Mm(p.WidthMm)};height:{Mm(sheetHeight)}\">");
            for (int n = 0; n < perSheet; n++)
            {
                int index = s * perSheet + n;
                if (index >= labels.Count) break;
                // Labels fill a sheet left to right, then down: with 3 across, the fifth label (n
                // = 4) goes to column 1, row 1.
                int col = n % across, row = n / across;
                decimal cellX = p.MarginLeftMm + col * (p.LabelWidthMm + p.GapXMm);
                decimal cellY = p.MarginTopMm + row * (p.LabelHeightMm + p.GapYMm);
                // A label sees only its record's fields, with the sheet number and sheet count
                // serving as Page.Number and Page.Count.
                var pageScope = new PageScope(new DesignerScope(labels[index].Fields), s + 1, sheets);
                html.Append(CultureInfo.InvariantCulture,
                    $"<div class=\"band lbl\" style=\"top:{Mm(cellY)};left:{Mm(cellX)};width:{Mm(p.LabelWidthMm)};height:{Mm(p.LabelHeightMm)}\">");
                // A hidden label still keeps its empty cell, so later labels do not move up.
                if (Visible(band.VisibleWhen, pageScope))
                {
                    // Elements are placed relative to the cell div, so no margin offset or row
                    // growth applies.
                    foreach (var e in band.Elements)
                        AppendElement(html, e, pageScope, p, companyLogo, 0, 0);
                }
                html.Append("</div>");
            }
            html.Append("</div>");
        }
        html.Append("</body></html>");
        return html.ToString();
    }
}
