/*
 * Builds the application's built-in print layouts in code as PrintLayoutDefinition object graphs
 * and hands each out as a PrintLayoutTemplateDto that carries the definition as JSON. A definition
 * is a page setup plus an ordered list of bands, and each band holds elements placed in
 * millimetres across the content width (the page width less both margins, for example 210 - 8 - 8
 * = 194 mm on A4). All builds every template from scratch on each call, and Find calls All and
 * returns the first key match, so a single lookup builds and serialises every layout. The small
 * element helpers (Txt, Fld, Ln, Cell) and band helpers (Table, TotalRow, InvoiceTotals,
 * LabelBand, Roll) are shared by the generators. Some generators start from another generator's
 * output and then edit it: ReceiptRateWise starts from Receipt(80), and ReceiptMrp starts from
 * ReceiptRateWise. A change to an earlier generator therefore carries through to the later ones.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// Built-in print layouts shipped with the application.
///
/// Every layout here is a plain <see cref="PrintLayoutDefinition"/> — there is no bespoke
/// code path for any of them. They are built in code and handed out as JSON so the Print Layout Designer
/// opens with something useful already on the canvas, and so they double as worked examples
/// of what the band model can express.
/// </summary>
public static class PrintLayoutTemplates
{
    /// <summary>All built-in layouts, in the order shown in the designer's template box.</summary>
    public static IReadOnlyList<PrintLayoutTemplateDto> All()
    {
        // Full page invoices first (most useful), then counter thermal, then labels at its end.
        return new[]
        {
            T("a4-tax-invoice", "A4 GST Tax Invoice", "Document",
                "Company and party blocks, item table, tax totals, HSN summary, amount in words, bank and signature.", A4TaxInvoice()),

            T("receipt-80", "80 mm Counter Receipt", "Document",
                "Thermal roll receipt for POS and quick sales - prints as long as the bill.", Receipt(80)),

            T("receipt-58", "58 mm Counter Receipt", "Document",
                "Narrow thermal roll receipt.", Receipt(58)),

            T("receipt-80-ratewise", "80 mm Counter Receipt - rate-wise tax table", "Document",
                "POS receipt with the tax as a rate-wise table (CGST % - SGST % - Cess - Base amount - Tax amount), how the bill was paid (cash, UPI, card ...), cash given and change, and a UPI pay-by-QR with the bill amount.", ReceiptRateWise()),

            T("a5-voucher", "A5 Receipt / Payment Voucher", "Document",
                "Ledger-wise voucher with debit / credit, narration and signatures.", A5Voucher()),

            // Document family -- one template generator builds the whole family (see A4Doc)
            T("a4-einvoice", "A4 GST Tax Invoice - e-invoice QR and transport", "Document",
                "The A4 tax invoice with the e-invoice IRN, Ack no. / date and signed QR, transporter, vehicle and LR details, and the customer's previous balance.", A4Doc(DocStyle.EInvoice)),
            T("a5-tax-invoice", "A5 GST Tax Invoice (half page)", "Document",
                "Compact GST invoice on half an A4 sheet: item table with HSN and GST %, tax totals, amount in words and signature.", A5TaxInvoice()),
            T("a4-quotation", "A4 Quotation / Estimate", "Document",
                "Quotation or estimate with rates, discount, GST and totals, standard terms (validity, delivery, payment) and signature.", A4Doc(DocStyle.Quotation)),
            T("a4-delivery-challan", "A4 Delivery Challan (no prices)", "Document",
                "Goods sent without prices: item, HSN, quantity and unit, transporter / vehicle details and the receiver's signature.", A4Doc(DocStyle.Challan)),
            T("a4-purchase-order", "A4 Purchase Order", "Document",
                "Order to a supplier: supplier block, deliver-to (your company), items with rate, GST and amount, terms and signature.", A4Doc(DocStyle.PurchaseOrder)),
            T("a4-bill-of-supply", "A4 Bill of Supply / Non-GST Invoice", "Document",
                "For composition dealers and non-GST sales: items, quantity, rate and amount with no tax columns, and the composition declaration.", A4Doc(DocStyle.BillOfSupply)),

            T("receipt-80-mrp", "80 mm Supermarket Receipt - MRP and savings", "Document",
                "Thermal receipt that shows MRP next to our price on every line, the total saved, the rate-wise GST summary and how the bill was paid.", ReceiptMrp()),

            // Money receipt -- the thermal rolls and the half-page carry the same shape.
            T("a5-money-receipt", "A5 Money Receipt", "Document",
                "\"Received with thanks\" receipt for customer payments (Tally style): amount in figures and words, the bills it settles (Agst Ref / New Ref / Advance), received through, cheque / UTR, balance confirmation (previous · this receipt · now), collected by, entered by with date and time, and signatures.", A5MoneyReceipt()),
            T("receipt-80-money", "80 mm Money Receipt", "Document",
                "Receipt / payment on the POS terminal's or counter's 80 mm roll: who paid, the bills it settles, how it was paid, the amount in figures and words, balance confirmation with the party's signature, collected by and entered by.", RollMoneyReceipt(80)),
            T("receipt-58-money", "58 mm Money Receipt", "Document",
                "The money receipt on a narrow 58 mm roll.", RollMoneyReceipt(58)),

            T("label-50x25", "Barcode label 50 x 25 mm (roll)", "BarcodeLabel",
                "One label across on a thermal label roll - name, barcode, MRP and price.", Label(50, 25, 1, 0, 0, 1)),

            T("label-38x25x2", "Barcode labels 38 x 25 mm, two across (roll)", "BarcodeLabel",
                "Two labels across on an 80 mm label roll.", Label(38, 25, 2, 2, 0, 1)),

            T("label-a4-65", "Barcode labels A4 sheet, 65 per page (38.1 x 21.2 mm)", "BarcodeLabel",
                "Standard A4 label sheet, 5 across and 13 down.", A4Labels()),

            T("label-38x25x3", "Barcode labels 38 x 25 mm, three across (roll)", "BarcodeLabel",
                "Three labels across on a 4 inch (120 mm) label roll.", Label(38, 25, 3, 2, 0, 1)),

            T("label-50x38-batch", "Barcode label 50 x 38 mm with batch, mfg. and expiry (roll)", "BarcodeLabel",
                "For food, pharma and FMCG: name, barcode, MRP, price, batch, packed / mfg. and expiry dates.", BatchLabel()),

            T("label-a4-24", "Barcode labels A4 sheet, 24 per page (64 x 33.9 mm)", "BarcodeLabel",
                "Standard A4 sheet, 3 across and 8 down - bigger labels for shelves and cartons.", A4Labels24()),

            T("label-100x50-shelf", "Shelf / price tag 100 x 50 mm (roll)", "BarcodeLabel",
                "Big price on the shelf edge: item name, MRP, our price, you save and the barcode.", ShelfTag()),

            T("label-50x25x2", "Barcode labels 50 x 25 mm, two across (4 inch roll)", "BarcodeLabel",
                "The most common retail label, two across on a 4 inch (100 mm) roll.", Label(50, 25, 2, 2, 0, 1)),

            // Known sheet formats -- plain text + barcode is honest on a plain printer,
            // where the preprinted border stock guarantees alignment.
            T("label-a4-40", "Barcode labels A4 sheet, 40 per page (52.5 x 29.7 mm)", "BarcodeLabel",
                "Standard A4 sheet, 4 across and 10 down, no gaps - for any laser or inkjet printer.", SheetLabels(52.5m, 29.7m, 4, 10, 0, 0, 0, 0)),

            T("label-a4-21", "Barcode labels A4 sheet, 21 per page (70 x 42.3 mm)", "BarcodeLabel",
                "Standard A4 sheet, 3 across and 7 down - big, easy-to-read labels for cartons and shelves.", SheetLabels(70, 42.3m, 3, 7, 0.4m, 0, 0, 0)),

            T("label-qr-50x25", "QR price label 50 x 25 mm (roll)", "BarcodeLabel",
                "QR code of the barcode (scans from any phone or 2D scanner) with the item name, MRP and our price beside it.", QrLabel()),

            T("label-garment-tag", "Garment / hang tag 40 x 70 mm (roll)", "BarcodeLabel",
                "Tall tag for clothing, footwear and gifts: brand, item, code and description, barcode and a big MRP incl. of all taxes.", GarmentTag()),

            T("label-75x50-packaged", "Packaged product label 75 x 50 mm (legal metrology)", "BarcodeLabel",
                "For goods packed in-house: item, MRP incl. of all taxes, batch, mfg. and best-before dates, barcode, packed / marketed by with address and customer care.", PackagedLabel()),
        };
    }

    /// <summary>Look up a template by key (case-insensitive), or null.</summary>
    public static PrintLayoutTemplateDto? Find(string key)
        => All().FirstOrDefault(t => t.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Serialises the definition through ToJson at once, so the DTO holds only the JSON string.
    /// Each call to All therefore produces new JSON from freshly built objects. Find compares keys
    /// without regard to case and returns the first match, so if two entries shared a key, the
    /// later one could never be found.
    /// </summary>
    private static PrintLayoutTemplateDto T(string key, string name, string kind, string description, PrintLayoutDefinition def)
        => new(key, name, kind, description, def.ToJson());

    // ---------------------------------------------------------------
    // Element / band helpers -- keep the layout definitions below readable
    // ---------------------------------------------------------------

    private static LayoutElement Txt(decimal x, decimal y, decimal w, decimal h, string text,
        decimal? size = null, bool bold = false, string align = "left", bool wrap = false)
        => new()
        {
            Type = "text",
            X = x, Y = y, W = w, H = h,
            Text = text, FontSizePt = size, Bold = bold, Align = align, Wrap = wrap
        };

    /// <summary>
    /// Unlike Txt, this binds the whole element to one data field named in Field. The optional
    /// caption goes into the element's Text property, next to the bound field. Format and
    /// HideWhenZero pass straight through to the element. A Txt element instead carries braced
    /// field names inside its literal text, such as "GSTIN: {Company.GSTIN}".
    /// </summary>
    private static LayoutElement Fld(decimal x, decimal y, decimal w, decimal h, string field,
        decimal? size = null, bool bold = false, string align = "left", bool wrap = false,
        string? caption = null, string? format = null, bool hideZero = false)
        => new()
        {
            Type = "field",
            X = x, Y = y, W = w, H = h,
            Field = field, FontSizePt = size, Bold = bold, Align = align, Wrap = wrap,
            Text = caption, Format = format, HideWhenZero = hideZero
        };

    /// <summary>A straight line (omit <paramref name="h"/> for horizontal, set it for vertical).</summary>
    private static LayoutElement Ln(decimal x, decimal y, decimal w, decimal h = 0, decimal pt = 0.75m, string? style = null)
        => new() { Type = "line", X = x, Y = y, W = w, H = h, LinePt = pt, LineStyle = style };

    /// <summary>
    /// Set a table-header / table-cell border (thin by default) and optional background on <paramref name="e"/>,
    /// returning it so calls can be nested at the add site.
    /// </summary>
    private static LayoutElement Cell(LayoutElement e, string sides = "tlbr", string? background = null)
    {
        // Cell changes the element it is given and returns that same instance, so it can wrap a
        // Txt or Fld call inline. The border weight is always 0.5 pt whatever the caller passes.
        e.BorderPt = 0.5m;
        // The sides string lists the borders to draw by letter (t, l, b, r). Callers build boxes
        // from adjacent cells by giving each cell only some of its sides. For example, "tlr",
        // "lr", "lr", "lrb" stacked down a column form one outlined box with no lines between the
        // rows.
        e.BorderSides = sides;
        // Background is always assigned, even when it is null. Wrapping an element in Cell
        // therefore replaces any background it already had.
        e.Background = background;
        // Every bordered cell is vertically centred, so text sits in the middle of the box even
        // when the box is taller than the text.
        e.VAlign = "middle";
        return e;
    }

    // ---------------------------------------------------------------
    // A4 tax invoice (210 x 297)
    // ---------------------------------------------------------------
    /// <summary>A4 GST tax invoice: company and party blocks, item table, tax totals, HSN summary, bank details and signature.</summary>
    private static PrintLayoutDefinition A4TaxInvoice()
    {
        // These locals only hold font sizes in points (8 and 9). They are reused so the many small
        // lines share the same size.
        int since8 = 8, since9 = 9;

        // The header is 66 mm tall. Its lowest element, the party state line, starts at 60.5 mm
        // and is 4.5 mm high, so it ends at 65 mm, just inside the band.
        var header = new LayoutBand { Kind = "header", HeightMm = 66 };
        // The title spans the full 194 mm. The logo and company block sit on the left up to x =
        // 122, and the invoice meta box sits at x 126..194. The four meta cells use the sides
        // "tlr", "lr", "lr" and "lrb" so together they make one outlined box. Below the rule at y
        // = 35, Bill To (x 0..95) and Ship To (x 99..194) are two equal columns with a 4 mm
        // gutter.
        header.Elements.AddRange(new[]
        {
            Fld(0, 0, 194, 7, "Doc.Title", 14, bold: true, align: "center"),
            new LayoutElement { Type = "image", X = 0, Y = 9, W = 22, H = 18, ImageData = "company-logo" },
            Fld(24, 9, 98, 6, "Company.Name", 13, bold: true, align: "left"),
            Fld(24, 15, 98, 9, "Company.Address", since8, align: "left", wrap: true),
            Txt(24, 24, 98, 4.5m, "GSTIN: {Company.GSTIN}   State: {Company.State}", since8),
            Txt(24, 28.5m, 98, 4.5m, "Phone: {Company.Phone}   {Company.Email}", since8),
            Cell(Fld(126, 9, 68, 6, "Doc.Number", since9, bold: true, align: "left", caption: "Invoice No: "), "tlr", null),
            Cell(Fld(126, 15, 68, 6, "Doc.Date", since9, align: "left", caption: "Date: "), "lr", null),
            Cell(Fld(126, 21, 68, 6, "Doc.Reference", since9, align: "left", caption: "Ref / PO: "), "lr", null),
            Cell(Fld(126, 27, 68, 6, "Doc.PlaceOfSupply", since9, align: "left", caption: "Place of Supply: "), "lrb", null),
            Ln(0, 35, 194), Txt(0, 37, 95, 5, "Bill To", 8.5m, bold: true, align: "left"),
            Fld(0, 42, 95, 5, "Party.Name", 10, bold: true, align: "left"),
            Fld(0, 47, 95, 9, "Party.Address", since8, align: "left", wrap: true),
            Txt(0, 56, 95, 4.5m, "GSTIN: {Party.GSTIN}", since8),
            Txt(0, 60.5m, 95, 4.5m, "State: {Party.State}   Phone: {Party.Phone}", since8),
            Txt(99, 37, 95, 5, "Ship To", 8.5m, bold: true, align: "left"),
            Fld(99, 42, 95, 5, "ShipTo.Name", 10, bold: true, align: "left"),
            Fld(99, 47, 95, 9, "ShipTo.Address", since8, align: "left", wrap: true),
            Txt(99, 56, 95, 4.5m, "GSTIN: {ShipTo.GSTIN}", since8),
            Txt(99, 60.5m, 95, 4.5m, "State: {ShipTo.State}", since8)
        });

        // Each column's x equals the previous column's x plus its width: 0, 9, 68, 86, 102, 113,
        // 132, 144, 155. The last column ends at 155 + 39 = 194, so the table fills the content
        // width exactly. Passing zeroHidden sets HideWhenZero only on the discount-percent cells,
        // so a line with no discount leaves that cell blank.
        var items = Table("items", new[]
        {
            (0m, 9m, "S.No", "Item.SNo", "center"), (9m, 59m, "Description of Goods", "Item.Name", "left"),
            (68m, 18m, "HSN/SAC", "Item.HSN", "center"), (86m, 16m, "Qty", "Item.Qty", "right"), (102m, 11m, "Unit", "Item.Unit", "center"),
            (113m, 19m, "Rate", "Item.Rate", "right"), (132m, 12m, "Disc %", "Item.DiscountPercent", "right"),
            (144m, 11m, "GST %", "Item.GSTPercent", "right"), (155m, 39m, "Amount", "Item.Amount", "right")
        }, zeroHidden: "Item.DiscountPercent");

        // HSN-wise tax summary
        var hsn = new LayoutBand { Kind = "detail", Source = "hsn", HeightMm = 5, CanGrow = false, HeaderHeightMm = 6 };
        // This is the HSN-wise tax summary. It is a second detail band, fed from the "hsn" source,
        // with fixed 5 mm rows that cannot grow. Its widths 34 + 32 + 16 + 4 × 28 add up to 194,
        // matching the item table above.
        var hsnCols = new[]
        {
            (0m, 34m, "HSN/SAC", "Hsn.Code"), (34m, 32m, "Taxable Value", "Hsn.Taxable"), (66m, 16m, "GST %", "Hsn.Rate"),
            (82m, 28m, "CGST", "Hsn.CGST"), (110m, 28m, "SGST", "Hsn.SGST"), (138m, 28m, "IGST", "Hsn.IGST"), (166m, 28m, "Total Tax", "Hsn.Tax")
        };
        // Each column adds one header cell and one detail cell at the same x and width, so headers
        // and values always line up.
        foreach (var (x, w, label, field) in hsnCols)
        {
            // Header cells have all four borders and a pale fill. They are bold, centred and 7.5
            // pt.
            hsn.HeaderElements.Add(Cell(Txt(x, 0, w, 6, label, 7.5m, true, "center"), "tlbr", "#eef2f7"));
            // Row cells leave out the top border ("lrb"), because the line above them comes from
            // the header or from the previous row's bottom border. Only the HSN code is centred;
            // the amounts are right-aligned.
            hsn.Elements.Add(Cell(Fld(x, 0, w, 5, field, 7.5m, align: field == "Hsn.Code" ? "center" : "right"), "lrb", null));
        }

        // The closing footer has two columns. On the left (x 0..110) are the bank details and a 13
        // mm wrapped declaration. On the right (x 114..194) is the "For company" line over a 60 mm
        // signature rule at y = 28.
        var footer = new LayoutBand { Kind = "footer", HeightMm = 38 };
        footer.Elements.Add(Txt(0, 2, 110, 5, "Bank Details", 8.5m, bold: true, align: "left"));
        footer.Elements.Add(Txt(0, 7, 110, 5, "{Company.BankName}  {Company.BankBranch}", since8, align: "left"));
        footer.Elements.Add(Txt(0, 12, 110, 5, "A/c No: {Company.BankAccount}   IFSC: {Company.BankIFSC}", since8, align: "left"));
        footer.Elements.Add(Txt(0, 17, 110, 5, "UPI: {Company.UPI}", since8, align: "left"));
        footer.Elements.Add(Fld(0, 23, 110, 13, "Doc.Declaration", 7.5m, align: "left", wrap: true, caption: "Declaration: "));
        footer.Elements.Add(Txt(114, 2, 80, 5, "For {Company.Name}", since9, true, "right"));
        footer.Elements.Add(Ln(134, 28, 60, 0, 0.75m));
        footer.Elements.Add(Txt(114, 29, 80, 5, "Authorised Signatory", since8, align: "right"));

        // This is a separate band of Kind "pageFooter". Its text uses the Page.Number and
        // Page.Count placeholders.
        var pageFooter = new LayoutBand { Kind = "pageFooter", HeightMm = 6 };
        pageFooter.Elements.Add(Txt(0, 1, 140, 4, "This is a computer generated invoice.", 7, align: "left"));
        pageFooter.Elements.Add(Txt(140, 1, 54, 4, "Page {Page.Number} of {Page.Count}", 7, align: "right"));

        // The band order is: header, items, the totals bands from InvoiceTotals (with tax rows and
        // the label "Grand Total"), then the HSN summary, the closing footer and the page footer.
        // The page is A4 with 8 mm margins on every side, which gives the 194 mm content width the
        // elements are laid out on.
        return new PrintLayoutDefinition
        {
            Page = new PageSetup { WidthMm = 210, HeightMm = 297, MarginTopMm = 8, MarginBottomMm = 8, MarginLeftMm = 8, MarginRightMm = 8, FontSizePt = 9 },
            Bands = new List<LayoutBand> { header, items }
                .Concat(InvoiceTotals(true, "Grand Total"))
                .Concat(new[] { hsn, footer, pageFooter })
                .ToList()
        };
    }

    // ---------------------------------------------------------------
    // 80 mm counter receipt (also built as 58 mm)      --  repeating item band
    // ---------------------------------------------------------------
    /// <summary>Thermal roll receipt; 70 mm and wider rolls get a rate column and larger headings.</summary>
    private static PrintLayoutDefinition Receipt(int paperMm)
    {
        // These are font-size locals in points, used by the narrow-roll columns and the footer
        // lines.
        int since7 = 7, since8 = 8;
        // Rolls 70 mm and wider count as wide. So Receipt(80) gets the four-column item table and
        // larger headings, and Receipt(58) gets three columns.
        bool wide = paperMm >= 70;
        // The content width is the roll width less the 3 mm left and right margins set on the page
        // below. That gives 74 mm for an 80 mm roll and 52 mm for a 58 mm roll.
        decimal content = paperMm - 6;

        // The header is 40 mm on wide rolls and 38 mm on narrow ones. The last line, the customer
        // name, runs from 32.5 to 36.5 mm, so both heights contain it. The bill number takes the
        // left 55% of the width and the date the right 45%; on 74 mm that is about 40.7 mm and
        // 33.3 mm.
        var header = new LayoutBand { Kind = "header", HeightMm = wide ? 40 : 38 };
        header.Elements.AddRange(new[]
        {
            Fld(0, 0, content, 6, "Company.Name", wide ? 12 : 10, bold: true, align: "center", wrap: true),
            Fld(0, 6, content, 8, "Company.Address", 7.5m, align: "center", wrap: true),
            Txt(0, 14, content, 4, "GSTIN: {Company.GSTIN}", 7.5m, align: "center"),
            Txt(0, 18, content, 4, "Ph: {Company.Phone}", 7.5m, align: "center"),
            Ln(0, 22.5m, content, 0, 0.75m, "dashed"),
            Fld(0, 23.5m, content, 5, "Doc.Title", wide ? 10 : 9, bold: true, align: "center"),
            Txt(0, 28.5m, content * 0.55m, 4, "Bill: {Doc.Number}", 7.5m),
            Txt(content * 0.55m, 28.5m, content * 0.45m, 4, "{Doc.Date}", 7.5m, align: "right"),
            Txt(0, 32.5m, content, 4, "Customer: {Party.Name}", 7.5m)
        });

        // The item rows start 4.5 mm tall and the band is marked CanGrow, with wrapped item names.
        // The header row is 5 mm.
        var detail = new LayoutBand { Kind = "detail", Source = "items", HeightMm = 4.5m, CanGrow = true, HeaderHeightMm = 5 };
        if (wide)
        {
            // On wide rolls the columns are Item 36, Qty 10, Rate 12, and Amount taking the rest,
            // content - 58 = 16 mm on an 80 mm roll. Together they fill the 74 mm width. The
            // header cells carry only top and bottom borders.
            detail.HeaderElements.AddRange(new[]
            {
                Cell(Txt(0, 0, 36, 5, "Item", 7.5m, true, "left"), "tb", null), Cell(Txt(36, 0, 10, 5, "Qty", 7.5m, true, "right"), "tb", null),
                Cell(Txt(46, 0, 12, 5, "Rate", 7.5m, true, "right"), "tb", null), Cell(Txt(58, 0, content - 58, 5, "Amount", 7.5m, true, "right"), "tb", null)
            });
            // Values sit 0.3 mm below the band top in 4.2 mm boxes. Rate and amount use the format
            // "0.00".
            detail.Elements.AddRange(new[]
            {
                Fld(0, 0.3m, 36, 4.2m, "Item.Name", 7.5m, align: "left", wrap: true),
                Fld(36, 0.3m, 10, 4.2m, "Item.Qty", 7.5m, align: "right"),
                Fld(46, 0.3m, 12, 4.2m, "Item.Rate", 7.5m, align: "right", format: "0.00"),
                Fld(58, 0.3m, content - 58, 4.2m, "Item.Amount", 7.5m, align: "right", format: "0.00")
            });
        }
        else
        {
            // On narrow rolls the Rate column is dropped. Item is 26, Qty 9, and Amount is content
            // - 35 = 17 mm on a 58 mm roll, which fills the 52 mm width.
            detail.HeaderElements.AddRange(new[]
            {
                Cell(Txt(0, 0, 26, 5, "Item", since7, true, "left"), "tb", null), Cell(Txt(26, 0, 9, 5, "Qty", since7, true, "right"), "tb", null),
                Cell(Txt(35, 0, content - 35, 5, "Amount", since7, true, "right"), "tb", null)
            });
            // These row cells match the narrow header's x positions and widths. Only the amount is
            // formatted with two decimals.
            detail.Elements.AddRange(new[]
            {
                Fld(0, 0.3m, 26, 4.2m, "Item.Name", since7, align: "left", wrap: true),
                Fld(26, 0.3m, 9, 4.2m, "Item.Qty", since7, align: "right"),
                Fld(35, 0.3m, content - 35, 4.2m, "Item.Amount", since7, align: "right", format: "0.00")
            });
        }

        // Totals split each row at 60% of the content width: the label takes the left part and the
        // amount the right. On an 80 mm roll that is 44.4 mm and 29.6 mm; on a 58 mm roll it is
        // 31.2 mm and 20.8 mm. ReceiptRateWise repeats the 80 mm values as literals.
        decimal amtColX = content * 0.6m;
        // This 1.5 mm band only draws the dashed rule that closes the item list.
        var itemTotal = new LayoutBand { Kind = "footer", HeightMm = 1.5m, CanGrow = false };
        itemTotal.Elements.Add(Ln(0, 0.5m, content, 0, 0.75m, "dashed"));
        // Each total row becomes its own band through TotalRow, so every row carries its own
        // VisibleWhen test of "field <> 0". Select is lazy. The rows are only built when the
        // Concat chain below is turned into a list.
        var receiptTotalRows = new[]
        {
            ("Items / Qty", "Total.Qty"), ("Discount", "Total.Discount"), ("Taxable", "Total.Taxable"),
            ("CGST", "Total.CGST"), ("SGST", "Total.SGST"), ("IGST", "Total.IGST"), ("Round Off", "Total.RoundOff")
        }.Select(r =>
        {
            // The label takes the whole left part (width amtColX), and TotalRow places the amount
            // at x + labelW. Quantity uses "0.###", so 3 prints as 3 and 2.5 as 2.5. Money rows
            // use "0.00".
            var row = TotalRow(0, amtColX, content - amtColX, r.Item1, r.Item2, 7.5m, 4, r.Item2 == "Total.Qty" ? "0.###" : "0.00");
            // TotalRow right-aligns its label, and on a receipt the labels read better flush left.
            // Elements[0] is the label because TotalRow adds the label before the amount.
            row.Elements[0].Align = "left";
            return row;
        });

        // The net total band is 9 mm: a dashed rule at 0.5 mm, the bold 6 mm total line from 1.5
        // to 7.5 mm, and a closing dashed rule at 8 mm.
        var grand = new LayoutBand { Kind = "footer", HeightMm = 9, CanGrow = false };
        grand.Elements.Add(Ln(0, 0.5m, content, 0, 0.75m, "dashed"));
        grand.Elements.Add(Txt(0, 1.5m, amtColX, 6, "NET TOTAL", wide ? 11 : 10, bold: true));
        // The rupee sign is passed as the caption, so it prints in front of the grand total value.
        grand.Elements.Add(Fld(amtColX, 1.5m, content - amtColX, 6, "Total.Grand", wide ? 11 : 10, bold: true, align: "right", caption: "₹ ", format: "0.00"));
        grand.Elements.Add(Ln(0, 8, content, 0, 0.75m, "dashed"));

        // The closing lines are centred. The saving line and the cashier line both set
        // HideWhenZero.
        var footer = new LayoutBand { Kind = "footer", HeightMm = 14 };
        footer.Elements.Add(Fld(0, 1, content, 4, "Total.Saving", 7.5m, bold: true, align: "center", caption: "You saved ₹ ", format: "0.00", hideZero: true));
        footer.Elements.Add(Txt(0, 5, content, 4, "Thank you! Visit again.", since8, bold: true, align: "center"));
        footer.Elements.Add(Fld(0, 9, content, 4, "Doc.Cashier", since7, align: "center", caption: "Cashier: ", hideZero: true));

        // The page width is the roll width, and the margins (3 mm left and right) are the ones the
        // content width was derived from. If you change a margin here, you must change content
        // too, or the elements will overrun or fall short.
        return new PrintLayoutDefinition
        {
            Page = new PageSetup
            {
                WidthMm = paperMm, HeightMm = 0, // 0 height = grow to content
                MarginTopMm = 2, MarginBottomMm = 4, MarginLeftMm = 3, MarginRightMm = 3,
                FontSizePt = 8
            },
            Bands = new List<LayoutBand> { header, detail, itemTotal }
                .Concat(receiptTotalRows)
                .Concat(new[] { grand, footer })
                .ToList()
        };
    }

    // ---------------------------------------------------------------
    // 80 mm counter receipt with a rate-wise GST/tax summary table
    // ---------------------------------------------------------------
    /// <summary>80 mm receipt with the per-rate tax summary as a table (CGST% - SGST% - Cess - Base - Tax) and the tenders (how it was paid) as a table, from the rate-wise / tender bands.</summary>
    private static PrintLayoutDefinition ReceiptRateWise()
    {
        // These are font-size locals in points: 7 for small lines, 11 for the net total, 8 for the
        // thank-you line.
        int sn7 = 7, sn11 = 11, sn8 = 8;
        // The layout starts from the 80 mm receipt, so the header and the four-column item band
        // come from Receipt. Receipt builds new objects on every call, so editing def here does
        // not affect any other template.
        var def = Receipt(80);
        // This removes every band of Kind "footer". That includes the dashed closer, all the total
        // rows, the net total and the thank-you footer, because Receipt builds all of them as
        // footers. Only the header and the item detail band remain, and the bands added below
        // replace the rest.
        def.Bands.RemoveAll(b => b.Kind == "footer");
        // The column widths 12 + 12 + 12 + 20 + 18 add up to 74, the 80 mm roll's content width.
        // All five values use two decimals.
        var taxTable = new[]
        {
            (0m, 12m, "CGST%", "TaxRate.CGSTRate", "0.00"), (12m, 12m, "SGST%", "TaxRate.SGSTRate", "0.00"), (24m, 12m, "CESS%", "TaxRate.CessRate", "0.00"),
            (36m, 20m, "BASE AMT", "TaxRate.Base", "0.00"), (56m, 18m, "TAX AMT", "TaxRate.Tax", "0.00"),
        };
        // This detail band repeats once per entry of the "taxrates" source, with fixed 4 mm rows.
        var rates = new LayoutBand { Kind = "detail", Source = "taxrates", HeightMm = 4, CanGrow = false, HeaderHeightMm = 5 };
        // Only the first column (x == 0) is left-aligned, in both the header and the rows. Every
        // other column is right-aligned, so the figures line up on their right edges.
        foreach (var (x, w, label, field, fmt) in taxTable)
        {
            rates.HeaderElements.Add(Cell(Txt(x, 0, w, 5, label, 6.5m, bold: true, align: x == 0 ? "left" : "right"), "tb", null));
            rates.Elements.Add(Fld(x, 0, w, 4, field, sn7, align: x == 0 ? "left" : "right", format: fmt));
        }
        // The payment band repeats per entry of the "tenders" source. Its header is a plain "Paid
        // by" caption with no borders. Each row shows the mode on the left 44.4 mm and the amount
        // on the right 29.6 mm, the same split the net total uses.
        var tenders = new LayoutBand { Kind = "detail", Source = "tenders", HeightMm = 4, CanGrow = false, HeaderHeightMm = 5 };
        tenders.HeaderElements.Add(Txt(0, 1, 74, 4, "Paid by", sn7, bold: true));
        tenders.Elements.Add(Fld(0, 0, 44.4m, 4, "Tender.Mode", 7.5m));
        tenders.Elements.Add(Fld(44.4m, 0, 29.6m, 4, "Tender.Amount", 7.5m, align: "right", format: "0.00"));
        // This re-adds the net total, since the one from Receipt was removed above. Unlike
        // Receipt's version, it has only the top dashed rule.
        var total = new LayoutBand { Kind = "footer", HeightMm = 8, CanGrow = false };
        total.Elements.Add(Ln(0, 0.5m, 74, 0, 0.75m, "dashed"));
        total.Elements.Add(Txt(0, 1.5m, 44.4m, 6, "NET TOTAL", sn11, bold: true));
        total.Elements.Add(Fld(44.4m, 1.5m, 29.6m, 6, "Total.Grand", sn11, bold: true, align: "right", caption: "₹ ", format: "0.00"));
        // Cash given and change returned are TotalRow bands, so each carries the VisibleWhen test
        // "field <> 0". On a sale with no cash figures recorded, both have a zero-value test.
        var cash = TotalRow(0, 44.4m, 29.6m, "Cash given", "Bill.CashGiven", 7.5m, 4, "0.00");
        var change = TotalRow(0, 44.4m, 29.6m, "Change returned", "Bill.ChangeReturned", 7.5m, 4, "0.00");
        // The chained assignment sets both labels to left alignment at once. Element 0 is the
        // label in a TotalRow.
        cash.Elements[0].Align = change.Elements[0].Align = "left";
        // Here the band itself carries the nonzero test on Total.Saving, so the field element
        // needs no HideWhenZero of its own.
        var savings = new LayoutBand { Kind = "footer", HeightMm = 4.5m, CanGrow = false, VisibleWhen = "Total.Saving <> 0" };
        savings.Elements.Add(Fld(0, 0.5m, 74, 4, "Total.Saving", 7.5m, bold: true, align: "center", caption: "You saved ₹ ", format: "0.00"));
        // a UPI pay-by-QR for the bill
        var pay = new LayoutBand { Kind = "footer", HeightMm = 42 };
        // The QR is 26 mm square at x = 24, which centres it on the 74 mm width: (74 - 26) / 2 =
        // 24. It encodes the value of Bill.UpiPayLink.
        pay.Elements.Add(new() { Type = "qrcode", X = 24, Y = 2, W = 26, H = 26, Field = "Bill.UpiPayLink" });
        pay.Elements.Add(Txt(0, 28.5m, 74, 4, "Scan to pay by UPI", sn7, align: "center"));
        pay.Elements.Add(Txt(0, 33, 74, 4, "Thank you! Visit again.", sn8, bold: true, align: "center"));
        pay.Elements.Add(Fld(0, 37, 74, 4, "Doc.Cashier", sn7, align: "center", caption: "Cashier: ", hideZero: true));
        // The added bands go after the header and items, in this order: tax-rate table, tenders,
        // net total, cash, change, savings, then the pay block.
        def.Bands.AddRange(new[] { rates, tenders, total, cash, change, savings, pay });
        // The same definition object from Receipt(80) is returned after these in-place edits.
        return def;
    }

    // ---------------------------------------------------------------
    // A5 receipt / payment voucher
    // ---------------------------------------------------------------
    private static PrintLayoutDefinition A5Voucher()
    {
        // These are font-size locals in points for the voucher's headings and body text.
        int since12 = 12, since11 = 11, since9 = 9, since8 = 8;

        // A5 is 148 mm wide, and with 8 mm margins that leaves 132 mm. The number and date lines
        // split it into two 66 mm halves.
        var header = new LayoutBand { Kind = "header", HeightMm = 32 };
        header.Elements.AddRange(new[]
        {
            Fld(0, 0, 132, 6, "Company.Name", since12, bold: true, align: "center", wrap: false),
            Fld(0, 6, 132, 8, "Company.Address", 7.5m, align: "center", wrap: true),
            Fld(0, 15, 132, 6, "Doc.Title", since11, bold: true, align: "center"),
            Txt(0, 23, 66, 5, "No: {Doc.Number}", since9, bold: true, align: "left"),
            Txt(66, 23, 66, 5, "Date: {Doc.Date}", since9, align: "right")
        });

        // Ledger lines repeat from the "ledgers" source. The rows start at 6.5 mm and may grow
        // when a long ledger name wraps.
        var detail = new LayoutBand { Kind = "detail", Source = "ledgers", HeightMm = 6.5m, CanGrow = true, HeaderHeightMm = 7 };
        detail.HeaderElements.AddRange(new[]
        {
            Cell(Txt(0, 0, 76, 7, "Particulars", 8.5m, bold: true, align: "left"), "tlbr", "#eef2f7"),
            Cell(Txt(76, 0, 28, 7, "Debit", 8.5m, bold: true, align: "right"), "tlbr", "#eef2f7"),
            Cell(Txt(104, 0, 28, 7, "Credit", 8.5m, bold: true, align: "right"), "tlbr", "#eef2f7")
        });
        // Debit and credit both set HideWhenZero, so a line that has only one side shows a single
        // amount. The widths 76 + 28 + 28 add up to the 132 mm content width.
        detail.Elements.AddRange(new[]
        {
            Cell(Fld(0, 0, 76, 6.5m, "Line.Ledger", since9, align: "left", wrap: true), "lrb", null),
            Cell(Fld(76, 0, 28, 6.5m, "Line.Debit", since9, align: "right", hideZero: true), "lrb", null),
            Cell(Fld(104, 0, 28, 6.5m, "Line.Credit", since9, align: "right", hideZero: true), "lrb", null)
        });

        // The totals row at the top of the footer reuses the detail columns (0, 76, 104) with
        // "lrb" borders, so it closes the table as one more row. The three signature blocks are 38
        // mm wide at x 0, 47 and 94, with 9 mm gaps, and the last ends at 132.
        var footer = new LayoutBand { Kind = "footer", HeightMm = 56 };
        footer.Elements.AddRange(new[]
        {
            Cell(Txt(0, 0, 76, 6.5m, "Total", since9, bold: true, align: "right"), "lrb", null),
            Cell(Fld(76, 0, 28, 6.5m, "Total.Debit", since9, bold: true, align: "right"), "lrb", null),
            Cell(Fld(104, 0, 28, 6.5m, "Total.Credit", since9, bold: true, align: "right"), "lrb", null),
            Txt(0, 9, 132, 10, "Amount in words: {Total.InWords}", 8.5m, bold: true, align: "left", wrap: true),
            Fld(0, 20, 132, 10, "Doc.Narration", 8.5m, align: "left", caption: "Narration: ", wrap: true),
            Ln(0, 46, 38, 0, 0.75m), Txt(0, 47, 38, 5, "Prepared by", since8, align: "center"),
            Ln(47, 46, 38, 0, 0.75m), Txt(47, 47, 38, 5, "Checked by", since8, align: "center"),
            Ln(94, 46, 38, 0, 0.75m), Txt(94, 47, 38, 5, "Receiver's signature", since8, align: "center")
        });

        // The page is A5 portrait (148 x 210) with 8 mm margins all round and a 9 pt base font.
        return new PrintLayoutDefinition
        {
            Page = new PageSetup
            {
                WidthMm = 148, HeightMm = 210,
                MarginTopMm = 8, MarginBottomMm = 8, MarginLeftMm = 8, MarginRightMm = 8,
                FontSizePt = 9
            },
            Bands = new List<LayoutBand> { header, detail, footer }
        };
    }

    // ---------------------------------------------------------------
    // A4 document family: e-invoice, quotation, delivery challan,
    // purchase order, bill of supply -- one generator,
    // the Doc.Title and a couple of captions/fields switch between them.
    // ---------------------------------------------------------------

    private enum DocStyle { EInvoice, Quotation, Challan, PurchaseOrder, BillOfSupply }

    /// <summary>A thin-bordered table -- a captioned header row band plus a repeating detail band with the same borders (the cell styling the invoice tables use).</summary>
    private static LayoutBand Table(string source, IEnumerable<(decimal x, decimal w, string label, string field, string align)> cols,
        decimal rowH = 6, decimal headH = 7, decimal size = 8.5m, string? zeroHidden = null)
    {
        // This is one detail band that carries both the header row (HeaderElements, headH tall)
        // and the repeating row (Elements, rowH tall). It is marked CanGrow. The defaults are 6 mm
        // rows, a 7 mm header and 8.5 pt text.
        var band = new LayoutBand { Kind = "detail", Source = source, HeightMm = rowH, CanGrow = true, HeaderHeightMm = headH };
        foreach (var (x, w, label, field, align) in cols)
        {
            // Only the Item.Name column wraps; every other column keeps to one line.
            bool wrap = field == "Item.Name";
            // Header text is half a point smaller than the row text. For example, an 8.5 pt table
            // gets 8 pt bold centred headings with a pale fill and all four borders.
            band.HeaderElements.Add(Cell(Txt(x, 0, w, headH, label, size - 0.5m, true, "center"), "tlbr", "#eef2f7"));
            // wrap is passed into both the bold and the wrap parameters, so the name column comes
            // out bold as well as wrapped, and the other columns are neither. HideWhenZero is set
            // only on the column whose field equals zeroHidden. With the default null, no column
            // gets it. Rows use "lrb" so consecutive rows share one dividing line.
            band.Elements.Add(Cell(Fld(x, 0, w, rowH, field, size, wrap, align, wrap, hideZero: field == zeroHidden), "lrb", null));
        }
        // The caller supplies the column list, so the caller is responsible for x + w adding up to
        // the page's content width.
        return band;
    }

    /// <summary>A small total row, hidden when the underlying amount is 0.</summary>
    private static LayoutBand TotalRow(decimal x, decimal labelW, decimal amountW, string label, string field, decimal size, decimal h = 5, string? format = null)
        => new() { Kind = "footer", HeightMm = h, CanGrow = false, VisibleWhen = field + " <> 0", Elements =
        {
            Txt(x, 0, labelW, h, label, size, align: "right"),
            Fld(x + labelW, 0, amountW, h, field, size, align: "right", format: format, hideZero: false)
        }};

    /// <summary>Total quantity and taxable value, the tax / charge rows, grand total and amount in words.</summary>
    private static List<LayoutBand> InvoiceTotals(bool tax, string grandLabel)
    {
        // This is the font size in points for the grand total label and amount.
        int sn10 = 10;
        // The first totals band puts the total quantity on the left (x 0..116). On the right it
        // puts "Taxable Value", or "Total" when tax is false, as a label at x 120..158 with the
        // amount at x 158..194.
        var qty = new LayoutBand { Kind = "footer", HeightMm = 6, CanGrow = false };
        qty.Elements.Add(Fld(0, 1, 116, 5, "Total.Qty", 8.5m, align: "left", caption: "Total Quantity: ", format: "0.###"));
        qty.Elements.Add(Txt(120, 1, 38, 5, tax ? "Taxable Value" : "Total", 8.5m, align: "right"));
        // The totals below follow the same right-hand grid. With tax, there are seven TotalRow
        // bands: CGST, SGST, IGST, Cess, discount, other charges and round off. Without tax, only
        // the last three are built. Each row is its own band with a VisibleWhen test of "field <>
        // 0".
        qty.Elements.Add(Fld(158, 1, 36, 5, "Total.Taxable", 8.5m, align: "right"));
        // each tax / charge row is its own band, hidden when its amount is zero
        var rows = (tax
                ? new[] { ("CGST", "Total.CGST"), ("SGST", "Total.SGST"), ("IGST", "Total.IGST"), ("Cess", "Total.Cess") }
                : Array.Empty<(string, string)>())
            .Concat(new[] { ("Less: Discount", "Total.BillDiscount"), ("Other Charges", "Total.Charges"), ("Round Off", "Total.RoundOff") })
            .Select(r => TotalRow(120, 38, 36, r.Item1, r.Item2, 8.5m));
        // The grand total label cell uses the sides "tlb" and the amount cell "trb". Side by side
        // they form one filled box with no line between label and amount.
        var grand = new LayoutBand { Kind = "footer", HeightMm = 9, CanGrow = false };
        grand.Elements.Add(Cell(Txt(120, 1, 38, 7, grandLabel, sn10, true, "right"), "tlb", "#eef2f7"));
        grand.Elements.Add(Cell(Fld(158, 1, 36, 7, "Total.Grand", sn10, true, "right", caption: "₹ "), "trb", "#eef2f7"));
        // The amount-in-words band spans the whole 194 mm width, bold and wrapped.
        var words = new LayoutBand { Kind = "footer", HeightMm = 8 };
        words.Elements.Add(Txt(0, 1, 194, 6, "Amount in words: {Total.InWords}", 8.5m, true, "left", true));
        // The order is: quantity line, tax and charge rows, grand total, words. ToList runs the
        // lazy Select, so the TotalRow bands are built here.
        return new[] { qty }.Concat(rows).Concat(new[] { grand, words }).ToList();
    }

    /// <summary>The shared A4 document builder -- the e-invoice/transport tax invoice, quotation, delivery challan, purchase order and (non-GST) bill of supply. A few captions/fields switch by
    /// <paramref name="style"/>; the rest is one layout.</summary>
    private static PrintLayoutDefinition A4Doc(DocStyle style)
    {
        // These locals are all font sizes in points.
        int since9 = 9, since8 = 8, since14 = 14, since13 = 13, since10 = 10, since7 = 7;
        // hasPrices is false only for a challan. A challan gets a quantity-only item table, no
        // totals and no money fields.
        bool hasPrices = style != DocStyle.Challan;   // challans carry no prices or tax
        // hasGst is true for the e-invoice, quotation and purchase order. A bill of supply has
        // prices but no tax, and a challan has neither.
        bool hasGst = style is DocStyle.EInvoice or DocStyle.Quotation or DocStyle.PurchaseOrder;
        // Bill of supply and e-invoice both fall to the default caption, "Invoice No: ".
        string numberCaption = style switch { DocStyle.Quotation => "Quotation No: ", DocStyle.Challan => "Challan No: ", DocStyle.PurchaseOrder => "PO No: ", _ => "Invoice No: " };
        // Only the wording of the party block title changes here. The data under it still comes
        // from the Party fields.
        string partyTitle = style switch { DocStyle.Quotation => "Quotation For", DocStyle.Challan => "Consignee", DocStyle.PurchaseOrder => "Supplier", _ => "Bill To" };

        // ---- header: title, company, doc meta and the party block ----
        var header = new LayoutBand { Kind = "header", HeightMm = 66 };
        // This mirrors the A4TaxInvoice header grid, but the GSTIN lines are fields with
        // HideWhenZero instead of literal text. The fourth meta cell changes with the style. A
        // purchase order shows Doc.DueDate as "Deliver by", a quotation shows Doc.DueDate as
        // "Valid till", and every other style shows Doc.PlaceOfSupply. The reference caption is
        // "Quotation Ref: " on a PO and "Your Ref: " otherwise.
        header.Elements.AddRange(new[]
        {
            Fld(0, 0, 194, 7, "Doc.Title", since14, bold: true, align: "center"),
            new LayoutElement { Type = "image", X = 0, Y = 9, W = 22, H = 18, ImageData = "company-logo" },
            Fld(24, 9, 98, 6, "Company.Name", since13, bold: true, align: "left"),
            Fld(24, 15, 98, 9, "Company.Address", since8, align: "left", wrap: true),
            Fld(24, 24, 98, 4.5m, "Company.GSTIN", since8, align: "left", caption: "GSTIN: ", hideZero: true),
            Txt(24, 28.5m, 98, 4.5m, "Phone: {Company.Phone}   {Company.Email}", since8),
            Cell(Fld(126, 9, 68, 6, "Doc.Number", since9, bold: true, align: "left", caption: numberCaption), "tlr", null),
            Cell(Fld(126, 15, 68, 6, "Doc.Date", since9, align: "left", caption: "Date: "), "lr", null),
            Cell(Fld(126, 21, 68, 6, "Doc.Reference", since9, align: "left", caption: style == DocStyle.PurchaseOrder ? "Quotation Ref: " : "Your Ref: "), "lr", null),
            Cell(Fld(126, 27, 68, 6, style == DocStyle.PurchaseOrder ? "Doc.DueDate" : style == DocStyle.Quotation ? "Doc.DueDate" : "Doc.PlaceOfSupply", since9, align: "left", caption: style == DocStyle.PurchaseOrder ? "Deliver by: " : style == DocStyle.Quotation ? "Valid till: " : "Place of Supply: "), "lrb", null),
            Ln(0, 35, 194), Txt(0, 37, 95, 5, partyTitle, 8.5m, align: "left", bold: true),
            Fld(0, 42, 95, 5, "Party.Name", since10, true, "left", false), Fld(0, 47, 95, 9, "Party.Address", since8, align: "left", wrap: true),
            Fld(0, 56, 95, 4.5m, "Party.GSTIN", since8, align: "left", caption: "GSTIN: ", hideZero: true),
            Txt(0, 60.5m, 95, 4.5m, "State: {Party.State}   Phone: {Party.Phone}", since8)
        });
        // On a purchase order the right-hand block is filled from the Company fields instead of
        // ShipTo. It is titled "Deliver To".
        if (style == DocStyle.PurchaseOrder)
        {
            // for a PO the buyer is us - the recipient block shows our own company
            header.Elements.AddRange(new[]
            {
                Txt(99, 37, 95, 5, "Deliver To", 8.5m, align: "left", bold: true),
                Fld(99, 42, 95, 5, "Company.Name", since10, true, "left"), Fld(99, 47, 95, 9, "Company.Address", since8, align: "left", wrap: true),
                Fld(99, 56, 95, 4.5m, "Company.GSTIN", since8, align: "left", caption: "GSTIN: ", hideZero: true), Txt(99, 60.5m, 95, 4.5m, "State: {Company.State}   Phone: {Company.Phone}", since8)
            });
        }
        else
        {
            // On every other style the right-hand block is the ShipTo party. A challan titles it
            // "Deliver To" and the rest "Ship To". The state line here is a Field with
            // HideWhenZero, unlike the company version.
            header.Elements.AddRange(new[]
            {
                Txt(99, 37, 95, 5, style == DocStyle.Challan ? "Deliver To" : "Ship To", 8.5m, align: "left", bold: true),
                Fld(99, 42, 95, 5, "ShipTo.Name", since10, true, "left"), Fld(99, 47, 95, 9, "ShipTo.Address", since8, align: "left", wrap: true),
                Fld(99, 56, 95, 4.5m, "ShipTo.GSTIN", since8, align: "left", caption: "GSTIN: ", hideZero: true), Fld(99, 60.5m, 95, 4.5m, "ShipTo.State", since8, align: "left", caption: "State: ", hideZero: true)
            });
        }

        // The header goes first. Later bands are added in print order as each condition below
        // applies.
        var bands = new List<LayoutBand> { header };

        if (style == DocStyle.EInvoice)
        {
            // GST e-invoicing block: the IRN, acknowledgement and signed QR. Only printed once the
            // IRN is there, so a copy printed before it arrived doesn't show a blank box.
            var einv = new LayoutBand { Kind = "header", HeightMm = 30, CanGrow = false, VisibleWhen = "NOT(ISBLANK(Doc.IRN))" };
            // The IRN field is 160 mm wide and wraps. That leaves x 166..193 clear for the 27 mm
            // QR, which encodes Doc.EInvoiceQr. A rule at 29.5 mm closes the 30 mm band.
            einv.Elements.AddRange(new[]
            {
                Txt(0, 2, 60, 5, "e-Invoice", since9, true, "left"),
                Fld(0, 7, 160, 9, "Doc.IRN", 7.5m, false, "left", true, "IRN: "),
                Fld(0, 16, 80, 4.5m, "Doc.AckNo", since8, align: "left", caption: "Ack No: "),
                Fld(0, 20.5m, 80, 4.5m, "Doc.AckDate", since8, align: "left", caption: "Ack Date: "),
                new LayoutElement { Type = "qrcode", X = 166, Y = 1.5m, W = 27, H = 27, Field = "Doc.EInvoiceQr" },
                Ln(0, 29.5m, 194)
            });
            // This is an extra header band placed straight after the main header, and only the
            // e-invoice style adds it.
            bands.Add(einv);
        }

        // Only the e-invoice and the challan add transport details.
        if (style is DocStyle.EInvoice or DocStyle.Challan)
        {
            // transport details, shown only when any of them is filled
            var transport = new LayoutBand { Kind = "header", HeightMm = 11, CanGrow = false, VisibleWhen = "OR(NOT(ISBLANK(Doc.Transporter)), NOT(ISBLANK(Doc.VehicleNo)), NOT(ISBLANK(Doc.TransportDocNo)))" };
            // Transporter and vehicle number go on the left; the LR number and date go at x 99 on
            // the right. Each field sets HideWhenZero, and the band's VisibleWhen requires at
            // least one of the transporter, vehicle number or LR number to be filled.
            transport.Elements.AddRange(new[]
            {
                Fld(0, 1, 95, 4.5m, "Doc.Transporter", since8, caption: "Transporter: ", hideZero: true),
                Fld(0, 5.5m, 95, 4.5m, "Doc.VehicleNo", since8, caption: "Vehicle No: ", hideZero: true),
                Fld(99, 1, 95, 4.5m, "Doc.TransportDocNo", since8, caption: "LR / RR No: ", hideZero: true),
                Fld(99, 5.5m, 95, 4.5m, "Doc.TransportDocDate", since8, caption: "LR Date: ", hideZero: true),
                Ln(0, 10.5m, 194)
            });
            // The transport band follows the e-invoice block when both are present.
            bands.Add(transport);
        }

        // ---- items table (GST-priced for e-invoice / quotation / PO; plain for bill of supply; no prices on a challan) ----
        if (hasPrices && hasGst)
        {
            // These are the same nine columns as the A4 tax invoice, adding up to 194 mm. Only the
            // quotation renames the description heading. The zero discount percent is blanked as
            // there.
            bands.Add(Table("items", new[]
            {
                (0m, 9m, "S.No", "Item.SNo", "center"), (9m, 59m, style == DocStyle.Quotation ? "Description" : "Description of Goods", "Item.Name", "left"),
                (68m, 18m, "HSN/SAC", "Item.HSN", "center"), (86m, 16m, "Qty", "Item.Qty", "right"), (102m, 11m, "Unit", "Item.Unit", "center"),
                (113m, 19m, "Rate", "Item.Rate", "right"), (132m, 12m, "Disc %", "Item.DiscountPercent", "right"),
                (144m, 11m, "GST %", "Item.GSTPercent", "right"), (155m, 39m, "Amount", "Item.Amount", "right")
            }, zeroHidden: "Item.DiscountPercent"));
        }
        else if (hasPrices)
        {
            // The bill of supply drops HSN, discount and GST columns. Its widths 9 + 85 + 20 + 14
            // + 26 + 40 add up to 194.
            bands.Add(Table("items", new[]
            {
                (0m, 9m, "S.No", "Item.SNo", "center"), (9m, 85m, "Description of Goods", "Item.Name", "left"),
                (94m, 20m, "Qty", "Item.Qty", "right"), (114m, 14m, "Unit", "Item.Unit", "center"), (128m, 26m, "Rate", "Item.Rate", "right"), (154m, 40m, "Amount", "Item.Amount", "right")
            }));
        }
        else
        {
            // The challan table has no rate or amount. Its widths 9 + 113 + 24 + 30 + 18 add up to
            // 194, so the description gets the space the prices would have used.
            bands.Add(Table("items", new[]
            {
                (0m, 9m, "S.No", "Item.SNo", "center"), (9m, 113m, "Description of Goods", "Item.Name", "left"),
                (122m, 24m, "HSN/SAC", "Item.HSN", "center"), (146m, 30m, "Quantity", "Item.Qty", "right"), (176m, 18m, "Unit", "Item.Unit", "center")
            }));
        }

        // With prices, InvoiceTotals is called with the hasGst flag. The bill of supply gets no
        // tax rows and its first total line reads "Total" instead of "Taxable Value". A
        // quotation's grand total is labelled "Total" and the other priced styles "Grand Total".
        // The e-invoice then appends a 5 mm previous-balance line that shows only when
        // Party.PreviousBalance is nonzero.
        if (hasPrices)
        {
            // ---- totals + amount in words ----
            bands.AddRange(InvoiceTotals(hasGst, style == DocStyle.Quotation ? "Total" : "Grand Total"));
            // the e-invoice also carries the customer's previous balance
            if (style == DocStyle.EInvoice)
                bands.Add(new LayoutBand { Kind = "footer", HeightMm = 5, CanGrow = false, VisibleWhen = "Party.PreviousBalance <> 0", Elements =
                    { Txt(0, 0, 116, 5, "Previous balance: ₹ {Party.PreviousBalance} {Party.PreviousBalanceDrCr}", since8, align: "left") } });
        }
        else
        {
            // challan: total quantity only (no prices at all) and remarks
            bands.Add(new LayoutBand { Kind = "footer", HeightMm = 16, Elements =
            {
                Cell(Txt(0, 0, 146, 6.5m, "Total Quantity", since9, bold: true, align: "right"), "lrb", "#eef2f7"),
                Cell(Fld(146, 0, 48, 6.5m, "Total.Qty", since9, bold: true, align: "right", format: "0.###"), "lrb", "#eef2f7"),
                Fld(0, 9, 194, 5, "Doc.Narration", 8.5m, align: "left", caption: "Remarks: ", wrap: true, hideZero: true)
            } });
        }

        // ---- footer: bank details, declaration / terms, signature ----
        var footer = new LayoutBand { Kind = "footer", HeightMm = 40 };
        // Each style except the e-invoice has a fixed terms or declaration text. The e-invoice
        // falls through to null, which selects the data-bound Doc.Declaration field further down.
        string? declaration = style switch
        {
            DocStyle.Quotation => "Terms & Conditions\n1. Prices are valid till the date shown above (15 days if none).\n2. GST and other taxes as shown; freight extra unless stated.\n3. Delivery within 7 days of a confirmed order.\n4. Payment: 50% advance, balance on delivery.",
            DocStyle.PurchaseOrder => "Terms\n1. Please quote this PO number on your invoice and delivery challan.\n2. Goods are subject to our inspection and approval.\n3. Deliver by the date shown above; rates are inclusive of packing.\n4. Payment as per agreed credit terms.",
            DocStyle.Challan => "Received the above goods in good order and condition.\nGoods are sent for the purpose stated and not as a sale unless invoiced.",
            DocStyle.BillOfSupply => "Composition taxable person, not eligible to collect tax on supplies.",
            _ => null
        };
        // Bank details print on the e-invoice, the quotation and the bill of supply. The purchase
        // order and the challan omit them.
        bool hasBank = style is DocStyle.EInvoice or DocStyle.Quotation or DocStyle.BillOfSupply;
        if (hasBank)
        {
            footer.Elements.AddRange(new[]
            {
                Txt(0, 2, 110, 5, "Bank Details", 8.5m, align: "left", bold: true),
                Txt(0, 7, 110, 5, "{Company.BankName}  {Company.BankBranch}", since8, align: "left"),
                Txt(0, 12, 110, 5, "A/c No: {Company.BankAccount}   IFSC: {Company.BankIFSC}", since8, align: "left")
            });
        }
        // With bank lines, the last one ends at 12 + 5 = 17 mm, so the declaration starts at 18.
        // Without them it moves up to 2. A fixed declaration at 18 mm, 22 mm tall, ends exactly at
        // the 40 mm footer height.
        decimal declTop = hasBank ? 18 : 2;
        if (declaration != null)
            footer.Elements.Add(Txt(0, declTop, 112, 22, declaration, 7.5m, align: "left", wrap: true));
        else
            footer.Elements.Add(Fld(0, declTop, 112, 13, "Doc.Declaration", 7.5m, align: "left", wrap: true, caption: "Declaration: ", hideZero: true));

        // The signature block sits on the right (x 114..194) in every style: the "For company"
        // line at 2 mm, the rule at 28 mm and the caption under it.
        footer.Elements.Add(Txt(114, 2, 80, 5, "For {Company.Name}", since9, true, "right"));
        footer.Elements.Add(Ln(134, 28, 60, 0, 0.75m));
        footer.Elements.Add(Txt(114, 29, 80, 5, "Authorised Signatory", since8, align: "right"));
        // A challan also needs the receiver's signature, placed on the left below the declaration.
        if (style == DocStyle.Challan)
        {
            // The receiver's signature rule is 60 mm long at 34 mm, below the 2..24 mm
            // declaration, which starts at 2 because challans have no bank lines.
            footer.Elements.Add(Ln(0, 34, 60, 0, 0.75m));
            // The caption sits 1 mm under the rule and runs from 35 to 40 mm.
            footer.Elements.Add(Txt(0, 35, 60, 5, "Receiver's signature and seal", since8, align: "left"));
            // The footer grows from 40 to 42 mm so the receiver's caption has room below it.
            footer.HeightMm = 42;
        }
        // The footer comes after the items and totals (or the challan quantity band).
        bands.Add(footer);

        // The quotation gets a closing line instead of the computer-generated notice. Both styles
        // show "Page n of m" on the right.
        var pageFooter = new LayoutBand { Kind = "pageFooter", HeightMm = 6 };
        pageFooter.Elements.Add(Txt(0, 1, 140, 4, style == DocStyle.Quotation ? "We look forward to your order." : "This is a computer generated document.", since7, align: "left"));
        pageFooter.Elements.Add(Txt(140, 1, 54, 4, "Page {Page.Number} of {Page.Count}", since7, align: "right"));
        bands.Add(pageFooter);

        // The page is A4 with 8 mm margins, the same as the A4 tax invoice, so all column
        // arithmetic works on 194 mm.
        return new PrintLayoutDefinition
        {
            Page = new PageSetup { WidthMm = 210, HeightMm = 297, MarginTopMm = 8, MarginBottomMm = 8, MarginLeftMm = 8, MarginRightMm = 8, FontSizePt = 9 },
            Bands = bands
        };
    }

    /// <summary>A5 (half A4, portrait) GST tax invoice -- the compact variant for counter use.</summary>
    private static PrintLayoutDefinition A5TaxInvoice()
    {
        // These are font-size locals in points for the compact half-page layout.
        int since11 = 11, since7 = 7, since8 = 8, since9 = 9;
        // With 6 mm margins, the content width is 148 - 12 = 136 mm. The company block uses x
        // 0..86 and the meta and GSTIN column uses x 88..136.
        var header = new LayoutBand { Kind = "header", HeightMm = 44 };
        // The meta box is three cells, "tlr", "lr" and "lrb", stacked into one outline. Place of
        // supply is captioned "POS: " to fit the 48 mm column.
        header.Elements.AddRange(new[]
        {
            Fld(0, 0, 136, 5.5m, "Doc.Title", since11, bold: true, align: "center"),
            Fld(0, 6, 86, 5.5m, "Company.Name", since11, bold: true, align: "left"),
            Fld(0, 11.5m, 86, 7, "Company.Address", since7, align: "left", wrap: true),
            Fld(0, 18.5m, 86, 4, "Company.GSTIN", since7, align: "left", caption: "GSTIN: ", hideZero: true),
            Fld(0, 22.5m, 86, 4, "Company.Phone", since7, align: "left", caption: "Ph: ", hideZero: true),
            Cell(Fld(88, 6, 48, 5.5m, "Doc.Number", since8, bold: true, align: "left", caption: "Inv No: "), "tlr", null),
            Cell(Fld(88, 11.5m, 48, 5.5m, "Doc.Date", since8, align: "left", caption: "Date: "), "lr", null),
            Cell(Fld(88, 17, 48, 5.5m, "Doc.PlaceOfSupply", 7.5m, align: "left", caption: "POS: "), "lrb", null),
            Ln(0, 27, 136), Txt(0, 28, 20, 4.5m, "Bill To", 7.5m, align: "left", bold: true),
            Fld(0, 32, 86, 4.5m, "Party.Name", since9, bold: true, align: "left"),
            Fld(0, 36.5m, 86, 7, "Party.Address", since7, align: "left", wrap: true),
            Fld(88, 32, 48, 4.5m, "Party.GSTIN", since7, align: "left", caption: "GSTIN: ", hideZero: true),
            Fld(88, 36.5m, 48, 4.5m, "Party.Phone", since7, align: "left", caption: "Ph: ", hideZero: true)
        });
        // The widths 7 + 47 + 14 + 12 + 16 + 10 + 30 add up to 136. The positional arguments give
        // 5 mm rows, a 6 mm header and 7.5 pt text, so the headings are 7 pt. With null, no column
        // hides zeros.
        var items = Table("items", new[]
        {
            (0m, 7m, "#", "Item.SNo", "center"), (7m, 47m, "Item", "Item.Name", "left"), (54m, 14m, "HSN", "Item.HSN", "center"),
            (68m, 12m, "Qty", "Item.Qty", "right"), (80m, 16m, "Rate", "Item.Rate", "right"), (96m, 10m, "GST%", "Item.GSTPercent", "right"),
            (106m, 30m, "Amount", "Item.Amount", "right")
        }, 5, 6, 7.5m, null);
        // The quantity line and taxable value use the same right-hand grid as the rows below:
        // label at x 76..106, amount at x 106..136.
        var footer = new LayoutBand { Kind = "footer", HeightMm = 5.5m, CanGrow = false };
        footer.Elements.Add(Fld(0, 0.5m, 72, 5, "Total.Qty", 7.5m, align: "left", caption: "Total qty: ", format: "0.###"));
        footer.Elements.Add(Txt(76, 0.5m, 30, 5, "Taxable", 7.5m, align: "right"));
        footer.Elements.Add(Fld(106, 0.5m, 30, 5, "Total.Taxable", 7.5m, align: "right"));
        // Compared with InvoiceTotals, this list leaves out Cess and Other Charges. Each entry
        // becomes a 4.5 mm TotalRow band with a VisibleWhen test of "field <> 0".
        var rows = new[] { ("CGST", "Total.CGST"), ("SGST", "Total.SGST"), ("IGST", "Total.IGST"), ("Discount", "Total.BillDiscount"), ("Round Off", "Total.RoundOff") }
            .Select(r => TotalRow(76, 30, 30, r.Item1, r.Item2, 7.5m, 4.5m));
        // As in InvoiceTotals, the "tlb" label cell and the "trb" amount cell form one filled box.
        var grand = new LayoutBand { Kind = "footer", HeightMm = 7.5m, CanGrow = false };
        grand.Elements.Add(Cell(Txt(76, 0.5m, 30, 6, "Grand Total", since9, bold: true, align: "right"), "tlb", "#eef2f7"));
        grand.Elements.Add(Cell(Fld(106, 0.5m, 30, 6, "Total.Grand", since9, bold: true, align: "right", caption: "₹ "), "trb", "#eef2f7"));
        // The amount in words spans the full 136 mm, bold and wrapped.
        var words = new LayoutBand { Kind = "footer", HeightMm = 7 };
        words.Elements.Add(Txt(0, 0.5m, 136, 6, "In words: {Total.InWords}", 7.5m, true, "left", true));
        // This last band has the declaration and the bank line on the left (x 0..80) and the
        // signature on the right (x 82..136).
        var total = new LayoutBand { Kind = "footer", HeightMm = 24 };
        // The declaration box is 12 mm tall, from 1 to 13 mm, and sits just above the one-line
        // bank details at 14 mm.
        total.Elements.Add(Fld(0, 1, 80, 12, "Doc.Declaration", 6.5m, align: "left", wrap: true, caption: "Declaration: ", hideZero: true));
        // The bank details are literal text with placeholders, so unlike the HideWhenZero fields
        // this line always prints its captions.
        total.Elements.Add(Txt(0, 14, 80, 4, "Bank: {Company.BankName}  A/c {Company.BankAccount}  IFSC {Company.BankIFSC}", 6.5m, align: "left", wrap: true));
        // The "For company" line is right-aligned in the right-hand column.
        total.Elements.Add(Txt(82, 1, 54, 4.5m, "For {Company.Name}", since8, true, "right"));
        // The signature rule runs from x 96 to x 136, ending at the right edge of the content.
        total.Elements.Add(Ln(96, 17, 40, 0, 0.75m));
        // The signatory caption sits directly under the rule.
        total.Elements.Add(Txt(82, 18, 54, 4, "Authorised Signatory", since7, align: "right"));
        // The band order is: header, items, totals line, total rows, grand total, words, closing
        // band. The page is A5 portrait with 6 mm margins.
        return new PrintLayoutDefinition
        {
            Page = new PageSetup { WidthMm = 148, HeightMm = 210, MarginTopMm = 6, MarginBottomMm = 6, MarginLeftMm = 6, MarginRightMm = 6, FontSizePt = 8 },
            Bands = new List<LayoutBand> { header, items, footer }
                .Concat(rows)
                .Concat(new[] { grand, words, total })
                .ToList()
        };
    }

    // ---------------------------------------------------------------
    // 80 mm counter receipt with MRP (list price) and the saving per line
    // ---------------------------------------------------------------
    /// <summary>The rate-wise 80 mm receipt with MRP beside our price on every line - same sale lines, only the items band differs.</summary>
    private static PrintLayoutDefinition ReceiptMrp()
    {
        // This is the font-size local for the smaller column headings.
        int since7 = 7;
        // Everything except the item band is inherited unchanged from ReceiptRateWise: header,
        // tax-rate table, tenders, net total, cash, change, savings and the pay QR.
        var def = ReceiptRateWise();
        // same sale lines -- the name on its own line, then qty, MRP, rate and amount below it
        var items = def.Bands.First(b => b.Kind == "detail" && b.Source == "items");
        // The inherited header and row elements are cleared so the two-line layout below replaces
        // them instead of overlapping them.
        items.HeaderElements.Clear();
        items.Elements.Clear();
        // Each item now takes two lines: the name from 0.3 mm and the figures from 4.3 mm, both 4
        // mm tall, ending at 8.3 mm inside the 8.5 mm row.
        items.HeightMm = 8.5m;
        // The header mirrors the two-line rows. "Item" fills the first 5 mm line with a top
        // border. Qty, MRP, Rate and Amount fill the second line, 14 + 18 + 18 + 24 = 74 mm, with
        // a bottom border, so the header is boxed top and bottom.
        items.HeaderElements.AddRange(new[]
        {
            Cell(Txt(0, 0, 74, 5, "Item", 7.5m, true, "left"), "t", null),
            Cell(Txt(0, 5, 14, 5, "Qty", since7, true, "left"), "b", null),
            Cell(Txt(14, 5, 18, 5, "MRP", since7, true, "right"), "b", null),
            Cell(Txt(32, 5, 18, 5, "Rate", since7, true, "right"), "b", null),
            Cell(Txt(50, 5, 24, 5, "Amount", since7, true, "right"), "b", null)
        });
        // The header height is set to 10 mm so both 5 mm heading lines fit.
        items.HeaderHeightMm = 10;
        // The item name is bold and wrapped across the full width. MRP hides when zero. The rate
        // and amount bind to Item.RateInclTax and Item.AmountWithTax instead of the plain rate and
        // amount used by the other receipts.
        items.Elements.AddRange(new[]
        {
            Fld(0, 0.3m, 74, 4, "Item.Name", 7.5m, true, wrap: true),
            Fld(0, 4.3m, 14, 4, "Item.Qty", 7.5m),
            Fld(14, 4.3m, 18, 4, "Item.MRP", 7.5m, align: "right", format: "0.00", hideZero: true),
            Fld(32, 4.3m, 18, 4, "Item.RateInclTax", 7.5m, align: "right", format: "0.00"),
            Fld(50, 4.3m, 24, 4, "Item.AmountWithTax", 7.5m, align: "right", format: "0.00")
        });
        // The definition from ReceiptRateWise is returned after its item band has been edited in
        // place.
        return def;
    }

    // ---------------------------------------------------------------
    // A5 MONEY RECEIPT  (payment-in from a customer)
    // ---------------------------------------------------------------

    internal static PrintLayoutDefinition A5MoneyReceiptV1()
    {
        // These are font-size locals in points for the receipt's heading, body and small print.
        int sn13 = 13, sn11 = 11, sn9 = 9, sn14 = 14, sn8 = 8, sn7 = 7;
        // The header's lowest line, number and date, runs from 27.5 to 32.5 mm inside the 34 mm
        // band. The heading is the fixed text "MONEY RECEIPT", not the Doc.Title field.
        var header = new LayoutBand { Kind = "header", HeightMm = 34 };
        header.Elements.AddRange(new[]
        {
            Fld(0, 0, 132, 6, "Company.Name", sn13, bold: true, align: "center"),
            Fld(0, 6, 132, 8, "Company.Address", 7.5m, align: "center", wrap: true),
            Txt(0, 14, 132, 4, "GSTIN: {Company.GSTIN}   Ph: {Company.Phone}", 7.5m, align: "center"),
            Ln(0, 19, 132),
            Txt(0, 20.5m, 132, 6, "MONEY RECEIPT", sn11, bold: true, align: "center"),
            Fld(0, 27.5m, 66, 5, "Doc.Number", sn9, bold: true, align: "left", caption: "Receipt No: "),
            Fld(66, 27.5m, 66, 5, "Doc.Date", sn9, align: "right", caption: "Date: ")
        });

        // Everything after the header is one fixed 72 mm band of Kind "footer". It holds a
        // three-line "Received with thanks" sentence where each filled value has only a bottom
        // border, like an underline, a reference line and a bordered amount box. There is no table
        // of settled bills.
        var body = new LayoutBand { Kind = "footer", HeightMm = 72 };
        // The balance line uses a VisibleWhen on the element itself, "Party.CurrentBalance <> 0",
        // instead of on a band.
        body.Elements.AddRange(new[]
        {
            Txt(0, 3, 50, 6, "Received with thanks from", 9.5m),
            Cell(Fld(50, 2, 82, 7, "Party.Name", sn11, bold: true), "b", null),
            Txt(0, 12, 50, 6, "the sum of Rupees", 9.5m),
            Cell(Fld(50, 11, 82, 7, "Total.InWords", sn9, bold: true, wrap: true), "b", null),
            Txt(0, 21, 50, 6, "towards", 9.5m),
            Cell(Fld(50, 20, 82, 7, "Doc.Narration", sn9, wrap: true), "b", null),
            Fld(0, 30, 80, 5, "Doc.Reference", 8.5m, bold: false, align: "left", caption: "Cheque / Ref No: ", hideZero: true),
            Cell(Fld(0, 40, 50, 10, "Total.Grand", sn14, bold: true, align: "center", caption: "₹ "), "tlbr", "#eef2f7"),
            new LayoutElement { Type = "text", X = 0, Y = 51, W = 80, H = 4, FontSizePt = 7.5m, VisibleWhen = "Party.CurrentBalance <> 0",
                Text = "Balance as on date: ₹ {Party.CurrentBalance} {Party.CurrentBalanceDrCr}" },
            Txt(72, 38, 60, 5, "For {Company.Name}", sn9, bold: true, align: "right"),
            Ln(82, 56, 50), Txt(72, 57, 60, 5, "Authorised Signatory", sn8, align: "right"),
            Txt(0, 64, 132, 4, "Subject to realisation of the cheque, if any.", sn7, align: "center")
        });

        // This is an A5 portrait page with 8 mm margins and only two bands.
        return new PrintLayoutDefinition
        {
            Page = new PageSetup { WidthMm = 148, HeightMm = 210, MarginTopMm = 8, MarginBottomMm = 8, MarginLeftMm = 8, MarginRightMm = 8, FontSizePt = 9 },
            Bands = new List<LayoutBand> { header, body }
        };
    }


    // ---------------------------------------------------------------
    // A5 MONEY RECEIPT (Tally style) -- "Received with thanks", settled bills, confirmation
    // ---------------------------------------------------------------

    private static PrintLayoutDefinition A5MoneyReceipt()
    {
        // These are font-size locals in points for the headings, body text and small print.
        int sn13 = 13, sn11 = 11, sn9 = 9, sn8 = 8, sn14 = 14, sn7 = 7;
        // This header matches the first money receipt except for the title, which comes from the
        // Doc.Title field instead of fixed text.
        var header = new LayoutBand { Kind = "header", HeightMm = 34 };
        header.Elements.AddRange(new[]
        {
            Fld(0, 0, 132, 6, "Company.Name", sn13, bold: true, align: "center"),
            Fld(0, 6, 132, 8, "Company.Address", 7.5m, align: "center", wrap: true),
            Txt(0, 14, 132, 4, "GSTIN: {Company.GSTIN}   Ph: {Company.Phone}", 7.5m, align: "center"),
            Ln(0, 19, 132),
            Fld(0, 20.5m, 132, 6, "Doc.Title", sn11, bold: true, align: "center"),
            Fld(0, 27.5m, 66, 5, "Doc.Number", sn9, bold: true, align: "left", caption: "Receipt No: "),
            Fld(66, 27.5m, 66, 5, "Doc.Date", sn9, align: "right", caption: "Date: ")
        });

        // The "Received with thanks" lines are a second header band marked CanGrow. The party name
        // and the amount in words both wrap and have only a bottom border, like underlines.
        var received = new LayoutBand { Kind = "header", HeightMm = 20, CanGrow = true };
        received.Elements.AddRange(new[]
        {
            Txt(0, 2, 44, 6, "Received with thanks from", sn9),
            Cell(Fld(44, 1, 88, 7, "Party.Name", sn11, bold: true, wrap: true), "b", null),
            Txt(0, 11, 44, 6, "the sum of", sn9),
            Cell(Fld(44, 10, 88, 8, "Total.InWords", sn9, bold: true, wrap: true), "b", null)
        });

        // Settled bills repeat from the "bills" source. The widths 10 + 24 + 50 + 22 + 26 add up
        // to 132.
        var bills = new LayoutBand { Kind = "detail", Source = "bills", HeightMm = 5, CanGrow = true, HeaderHeightMm = 6 };
        // The header cells draw only the outer edges: "tlb", then "tb" three times, then "trb".
        // The heading row is one filled box with no column dividers.
        bills.HeaderElements.AddRange(new[]
        {
            Cell(Txt(0, 0, 10, 6, "#", sn8, bold: true, align: "center"), "tlb", "#eef2f7"),
            Cell(Txt(10, 0, 24, 6, "Type", sn8, bold: true), "tb", "#eef2f7"),
            Cell(Txt(34, 0, 50, 6, "Bill No.", sn8, bold: true), "tb", "#eef2f7"),
            Cell(Txt(84, 0, 22, 6, "Due on", sn8, bold: true), "tb", "#eef2f7"),
            Cell(Txt(106, 0, 26, 6, "Amount", sn8, bold: true, align: "right"), "trb", "#eef2f7")
        });
        // Row cells carry the left side only on the first column and the right side only on the
        // last, plus a bottom border on every cell. The bills read as a framed list with row
        // separators and no vertical dividers.
        bills.Elements.AddRange(new[]
        {
            Cell(Fld(0, 0, 10, 5, "BillRef.SNo", sn8, align: "center"), "lb", null),
            Cell(Fld(10, 0, 24, 5, "BillRef.Type", sn8), "b", null),
            Cell(Fld(34, 0, 50, 5, "BillRef.Number", sn8, bold: true), "b", null),
            Cell(Fld(84, 0, 22, 5, "BillRef.DueDate", sn8), "b", null),
            Cell(Fld(106, 0, 26, 5, "BillRef.Amount", sn8, align: "right", format: "0.00"), "rb", null)
        });

        // The payment details sit on the left (x 0..80) and each hides when zero. The received
        // amount is a bordered 48 mm figure block on the right at x 84..132.
        var footer = new LayoutBand { Kind = "footer", HeightMm = 17, CanGrow = true };
        footer.Elements.AddRange(new[]
        {
            Fld(0, 2, 80, 5, "Doc.PaidThrough", sn9, bold: true, caption: "Received through: ", hideZero: true),
            Fld(0, 7, 80, 5, "Doc.Reference", 8.5m, align: "left", wrap: true, caption: "Cheque / UTR / Ref No: ", hideZero: true),
            Fld(0, 12, 132, 5, "Doc.Narration", 8.5m, align: "left", caption: "Towards: ", wrap: true, hideZero: true),
            // the received amount as a bordered figure block
            Cell(Fld(84, 2, 48, 10, "Total.Grand", sn14, bold: true, align: "center", caption: "₹ ", format: "0.00"), "tlbr", "#eef2f7")
        });

        // balance confirmation, shown only when the party's current balance is known
        var confirm = new LayoutBand { Kind = "footer", HeightMm = 30, CanGrow = false, VisibleWhen = "NOT ISBLANK(Party.CurrentBalance)" };
        // This is a 70 mm box with the labels in a 42 mm column and the figures in a 28 mm column.
        // The title cell is "tlr", the middle rows use "l" and "r", "Balance now" adds top borders
        // ("lt", "rt") as a rule above the result, and the signature line closes the box with
        // "lbr". The band's VisibleWhen requires Party.CurrentBalance not to be blank.
        confirm.Elements.AddRange(new[]
        {
            Cell(Txt(0, 1, 70, 5, "BALANCE CONFIRMATION", 8.5m, bold: true, align: "center"), "tlr", "#eef2f7"),
            Cell(Txt(0, 6, 42, 5, "Previous balance", 8.5m, align: "left"), "l", null),
            Cell(Txt(42, 6, 28, 5, "{Party.PreviousBalance} {Party.PreviousBalanceDrCr}", 8.5m, align: "right"), "r", null),
            Cell(Txt(0, 11, 42, 5, "This receipt", 8.5m, align: "left"), "l", null),
            Cell(Txt(42, 11, 28, 5, "{Party.ThisVoucher} {Party.ThisVoucherDrCr}", 8.5m, align: "right"), "r", null),
            Cell(Txt(0, 16, 42, 5, "Balance now", sn9, bold: true, align: "left"), "lt", null),
            Cell(Txt(42, 16, 28, 5, "{Party.CurrentBalance} {Party.CurrentBalanceDrCr}", sn9, bold: true, align: "right"), "rt", null),
            Cell(Txt(0, 21, 70, 8, "Confirmed - signature of party: ________________", 7.5m, align: "left", wrap: true), "lbr", null)
        });

        // The collector line hides when empty, but the entered-by line is literal text and always
        // prints its caption. The signature is on the right with a 50 mm rule at 15 mm.
        var sign = new LayoutBand { Kind = "footer", HeightMm = 26 };
        sign.Elements.AddRange(new[]
        {
            Fld(0, 2, 80, 5, "Doc.CollectedBy", 8.5m, align: "left", caption: "Collected by: ", hideZero: true),
            Txt(0, 7, 80, 5, "Entered by: {Doc.EnteredBy}  {Doc.EnteredAt}", 7.5m, align: "left"),
            Txt(72, 2, 60, 5, "For {Company.Name}", sn9, bold: true, align: "right"),
            Ln(82, 15, 50), Txt(72, 16, 60, 5, "Authorised Signatory", sn8, align: "right"),
            Txt(0, 21, 132, 4, "Subject to realisation of the cheque, if any.", sn7, align: "center")
        });

        // The band order is: header, received sentence, bills table, payment details, balance
        // confirmation, signatures.
        return new PrintLayoutDefinition
        {
            Page = new PageSetup { WidthMm = 148, HeightMm = 210, MarginTopMm = 8, MarginBottomMm = 8, MarginLeftMm = 8, MarginRightMm = 8, FontSizePt = 9 },
            Bands = new List<LayoutBand> { header, received, bills, footer, confirm, sign }
        };
    }


    // ---------------------------------------------------------------
    // 80 mm MONEY RECEIPT (counter / POS payment-in receipt)
    // ---------------------------------------------------------------

    private static PrintLayoutDefinition RollMoneyReceipt(int paperMm)
    {
        // This is a font-size local in points for the smallest lines.
        int sn7 = 7;
        bool wide = paperMm >= 70;
        decimal content = paperMm - 6;                 // left/right margin 3 mm each
        decimal size = wide ? 8.5m : 7.5m;             // base text size for the roll width

        // The title is wrapped in Cell with its default "tlbr" sides, so it prints as a boxed
        // heading across the roll. The number takes the left half of the width and the date the
        // right half.
        var header = new LayoutBand { Kind = "header", HeightMm = 30, CanGrow = true };
        header.Elements.AddRange(new[]
        {
            Fld(0, 0, content, 6, "Company.Name", wide ? 12 : 10, bold: true, align: "center", wrap: true),
            Fld(0, 6, content, 8, "Company.Address", 7.5m, align: "center", wrap: true),
            Txt(0, 14, content, 4, "Ph: {Company.Phone}", 7.5m, align: "center"),
            Cell(Fld(0, 19, content, 6, "Doc.Title", wide ? 10 : 9, bold: true, align: "center"), "tlbr"),
            Txt(0, 25.5m, content * 0.5m, 4.5m, "No: {Doc.Number}", size, bold: true, align: "left"),
            Txt(content * 0.5m, 25.5m, content * 0.5m, 4.5m, "{Doc.Date}", size, bold: false, align: "right")
        });

        // This short header band opens with a dashed rule, then shows "Received from" and the
        // party name, which may wrap.
        var head = new LayoutBand { Kind = "header", HeightMm = 11, CanGrow = true };
        head.Elements.AddRange(new[]
        {
            Ln(0, 0.5m, content, 0, 0.75m, "dashed"),
            Txt(0, 1.5m, content, 4, "Received from", 7.5m),
            Fld(0, 5.5m, content, 5, "Party.Name", wide ? 10 : 9, bold: true, wrap: true)
        });

        // Bill rows split the width 65 / 35. On an 80 mm roll (74 mm content) that is 48.1 mm and
        // 25.9 mm. Each row prints the bill type and number together in one wrapped text with the
        // amount beside it.
        var bills = new LayoutBand { Kind = "detail", Source = "bills", HeightMm = 4.5m, CanGrow = true, HeaderHeightMm = 5 };
        bills.HeaderElements.AddRange(new[]
        {
            Cell(Txt(0, 0, content * 0.65m, 5, "Against bill", 7.5m, bold: true), "tb"),
            Cell(Txt(content * 0.65m, 0, content * 0.35m, 5, "Amount", 7.5m, bold: true, align: "right"), "tb")
        });
        // Row text is half a point under the roll's base size: 8 pt on wide rolls, 7 pt on narrow
        // ones.
        bills.Elements.AddRange(new[]
        {
            Txt(0, 0.3m, content * 0.65m, 4.2m, "{BillRef.Type} {BillRef.Number}", size - 0.5m, align: "left", wrap: true),
            Fld(content * 0.65m, 0.3m, content * 0.35m, 4.2m, "BillRef.Amount", size - 0.5m, align: "right", format: "0.00")
        });

        // The amount line splits 40 / 60 (29.6 mm and 44.4 mm on an 80 mm roll) between solid
        // rules at 0.5 and 9 mm. The amount in words and the three payment details stack below it.
        // The payment details hide when zero.
        var total = new LayoutBand { Kind = "footer", HeightMm = 30, CanGrow = true };
        total.Elements.AddRange(new[]
        {
            Ln(0, 0.5m, content),
            Txt(0, 1.5m, content * 0.4m, 7, "AMOUNT", wide ? 11 : 10, bold: true, align: "left"),
            Fld(content * 0.4m, 1.5m, content * 0.6m, 7, "Total.Grand", wide ? 12 : 10.5m, bold: true, align: "right",
                caption: "₹ ", format: "0.00"),
            Ln(0, 9, content),
            Fld(0, 10, content, 8, "Total.InWords", 7.5m, align: "left", wrap: true, caption: "In words: "),
            Fld(0, 18.5m, content, 4, "Doc.PaidThrough", 7.5m, align: "left", caption: "Received through: ", hideZero: true),
            Fld(0, 22.5m, content, 4, "Doc.Reference", sn7, align: "left", wrap: true, caption: "Ref / Cheque: ", hideZero: true),
            Fld(0, 26.5m, content, 4, "Doc.Narration", sn7, align: "left", caption: "Towards: ", wrap: true, hideZero: true)
        });

        // balance confirmation, shown only when the party's current balance is known
        var bc = new LayoutBand { Kind = "footer", HeightMm = 31, CanGrow = false, VisibleWhen = "NOT ISBLANK(Party.CurrentBalance)" };
        // This is a full-width box with labels in the left half and figures in the right half. The
        // borders are built the same way as the A5 version: "tlr" title, "l" and "r" sides, "lt"
        // and "rt" above the balance now, and "lbr" at the bottom. The band's VisibleWhen requires
        // Party.CurrentBalance not to be blank.
        bc.Elements.AddRange(new[]
        {
            Cell(Txt(0, 1, content, 5, "BALANCE CONFIRMATION", size, bold: true, align: "center"), "tlr"),
            Cell(Txt(0, 6, content * 0.5m, 4.5m, "Previous balance", size - 0.5m, align: "left"), "l"),
            Cell(Txt(content * 0.5m, 6, content * 0.5m, 4.5m, "{Party.PreviousBalance} {Party.PreviousBalanceDrCr}", size - 0.5m, align: "right"), "r"),
            Cell(Txt(0, 10.5m, content * 0.5m, 4.5m, "This receipt", size - 0.5m, align: "left"), "l"),
            Cell(Txt(content * 0.5m, 10.5m, content * 0.5m, 4.5m, "{Party.ThisVoucher} {Party.ThisVoucherDrCr}", size - 0.5m, align: "right"), "r"),
            Cell(Txt(0, 15, content * 0.5m, 5, "Balance now", size, bold: true, align: "left"), "lt"),
            Cell(Txt(content * 0.5m, 15, content * 0.5m, 5, "{Party.CurrentBalance} {Party.CurrentBalanceDrCr}", size, bold: true, align: "right"), "rt"),
            Cell(Txt(0, 20, content, 10, "Confirmed. Party's signature: ____________", sn7, align: "left", wrap: true), "lbr")
        });

        // On the roll, "For company" and "Authorised Signatory" are both right-aligned with an 8
        // mm gap between them for the signature, but no line is drawn.
        var sign = new LayoutBand { Kind = "footer", HeightMm = 24 };
        sign.Elements.AddRange(new[]
        {
            Fld(0, 1, content, 4, "Doc.CollectedBy", 7.5m, align: "left", caption: "Collected by: ", hideZero: true),
            Txt(0, 5, content, 4, "Entered by: {Doc.EnteredBy} {Doc.EnteredAt}", sn7, align: "left", wrap: true),
            Txt(0, 11, content, 4, "For {Company.Name}", 7.5m, bold: true, align: "right"),
            Txt(0, 19, content, 4, "Authorised Signatory", sn7, align: "right")
        });

        // The page width is the roll width with a zero page height, and 3 mm side margins match
        // the content width computed at the top.
        return new PrintLayoutDefinition
        {
            Page = new PageSetup
            {
                WidthMm = paperMm, HeightMm = 0, // 0 height = grow to content
                MarginTopMm = 2, MarginBottomMm = 4, MarginLeftMm = 3, MarginRightMm = 3,
                FontSizePt = 8
            },
            Bands = new List<LayoutBand> { header, head, bills, total, bc, sign }
        };
    }


    // ---------------------------------------------------------------
    // Barcode labels
    // ---------------------------------------------------------------

    /// <summary>Generic barcode stock: company line, item name, Code 128 barcode with its text, MRP and selling price.</summary>
    private static PrintLayoutDefinition Label(decimal lw, decimal lh, int across, decimal gapX, decimal margin, int down)
    {
        // One LabelBand describes a single label. The page setup says how many of them sit across
        // the stock.
        var b = LabelBand(lw, lh);
        // The stock width is both margins plus all the labels plus the gaps between them.
        // Label(38, 25, 2, 2, 0, 1) gives 0 + 76 + 2 = 78 mm. Label(38, 25, 3, 2, 0, 1) gives 114
        // + 4 = 118 mm. Label(50, 25, 1, 0, 0, 1) gives 50 mm. For the A4 65-up sheet just above
        // this, 4.7 × 2 + 5 × 38.1 + 4 × 2.5 = 209.9 mm.
        return new PrintLayoutDefinition
        {
            Page = new PageSetup
            {
                WidthMm = margin * 2 + across * lw + (across - 1) * gapX, HeightMm = 0, // one label row
                MarginTopMm = 0, MarginBottomMm = 0, MarginLeftMm = margin, MarginRightMm = margin,
                LabelWidthMm = lw, LabelHeightMm = lh, Across = across, Down = down, GapXMm = gapX, GapYMm = 0,
                FontSizePt = 7
            },
            Bands = new List<LayoutBand> { b }
        };
    }

    // 38.1 x 21.2 (2.5 gap, 5 across) / 64.0 x 33.9 (2.5 gap, 3 across)
    private static PrintLayoutDefinition A4Labels() => new PrintLayoutDefinition
    {
        Page = new PageSetup
        {
            WidthMm = 210, HeightMm = 297, MarginTopMm = 10.7m, MarginBottomMm = 10.7m, MarginLeftMm = 4.7m, MarginRightMm = 4.7m,
            LabelWidthMm = 38.1m, LabelHeightMm = 21.2m, Across = 5, Down = 13, GapXMm = 2.5m, GapYMm = 0, FontSizePt = 6.5m
        },
        Bands = new List<LayoutBand> { LabelBand(38.1m, 21.2m) }
    };

    /// <summary>
    /// This is the 24-up A4 sheet: 3 labels across and 8 down, each 64 x 33.9 mm with 2.5 mm
    /// horizontal gaps. At 33.9 mm tall, LabelBand treats the labels as full size, not compact.
    /// </summary>
    private static PrintLayoutDefinition A4Labels24() => new PrintLayoutDefinition
    {
        Page = new PageSetup
        {
            WidthMm = 210, HeightMm = 297, MarginTopMm = 13.1m, MarginBottomMm = 13.1m, MarginLeftMm = 7.2m, MarginRightMm = 7.2m,
            LabelWidthMm = 64, LabelHeightMm = 33.9m, Across = 3, Down = 8, GapXMm = 2.5m, GapYMm = 0, FontSizePt = 8
        },
        Bands = new List<LayoutBand> { LabelBand(64, 33.9m) }
    };

    /// <summary>50 x 38 mm with retail batch details - FMCG products need mfg. and expiry dates on the label.</summary>
    private static PrintLayoutDefinition BatchLabel()
    {
        // These are font-size locals in points for the small print, the MRP and the price.
        int sn7 = 7, sn6 = 6, sn8 = 8;
        // This is a single 38 mm label band laid out on 48 mm of usable width, x 1..49 on the 50
        // mm stock.
        var band = new LayoutBand { Kind = "label", HeightMm = 38 };
        // Text placeholders carry a format after a colon: "{Item.MRP:0.00}" for money and
        // "{Item.MfgDate:dd-MM-yyyy}" for dates. MRP and price share one row, left and right.
        // Batch is a full-width line, and mfg and expiry share the next row, with the expiry in
        // bold.
        band.Elements.AddRange(new[]
        {
            Fld(1, 0.6m, 48, 2.8m, "Company.Name", 5.5m, align: "center"),
            Fld(1, 3.4m, 48, 3.4m, "Item.Name", 7.5m, bold: true, align: "center"),
            new LayoutElement { Type = "barcode", X = 2, Y = 7.2m, W = 46, H = 13, Field = "Item.Barcode",
                Symbology = "code128", ShowBarcodeText = true, FontSizePt = sn6 },
            Txt(1, 21, 24, 3.6m, "MRP ₹{Item.MRP:0.00}", sn7, bold: true, align: "left"),
            Txt(25, 21, 24, 3.6m, "₹{Item.Rate:0.00}", sn8, bold: true, align: "right"),
            Txt(1, 25.2m, 48, 3, "Batch: {Item.Batch}", sn6, align: "left"),
            Txt(1, 28.4m, 24, 3, "Mfg: {Item.MfgDate:dd-MM-yyyy}", sn6, align: "left"),
            Txt(25, 28.4m, 24, 3, "Exp: {Item.ExpDate:dd-MM-yyyy}", sn6, bold: true, align: "right"),
            Txt(1, 32.6m, 48, 3, "MRP incl. of all taxes", 5.5m, align: "center")
        });
        // This is one label across with no margins or gaps. The page width equals the label width
        // and the page height is zero.
        return new PrintLayoutDefinition
        {
            Page = new PageSetup
            {
                WidthMm = 50, HeightMm = 0,
                MarginTopMm = 0, MarginBottomMm = 0, MarginLeftMm = 0, MarginRightMm = 0,
                LabelWidthMm = 50, LabelHeightMm = 38, Across = 1, Down = 1, GapXMm = 0, GapYMm = 0,
                FontSizePt = 7
            },
            Bands = new List<LayoutBand> { band }
        };
    }

    /// <summary>A price strip along a shelf edge - item name, MRP, a big our price, the saving and the item barcode.</summary>
    private static PrintLayoutDefinition ShelfTag()
    {
        // These are font-size locals in points. The 30 pt size is the big selling price.
        int sn13 = 13, sn10 = 10, sn30 = 30, sn7 = 7;
        // This is a 100 x 50 mm band. Text runs at x 2..98, with the barcode on the right at x
        // 62..98.
        var band = new LayoutBand { Kind = "label", HeightMm = 50 };
        // The saving is a "formula" element that computes Item.MRP - Item.Rate. It is formatted
        // with two decimals after the caption "You save ₹" and set to HideWhenZero. For example,
        // an MRP of 120 and a rate of 99 would print "You save ₹21.00".
        band.Elements.AddRange(new[]
        {
            Fld(2, 1.5m, 96, 6, "Item.Name", sn13, bold: true, align: "left"),
            Txt(2, 9, 45, 5, "MRP ₹{Item.MRP:0.00}", sn10, align: "left"),
            Txt(2, 15, 60, 14, "₹{Item.Rate:0.00}", sn30, bold: true, align: "left"),
            new LayoutElement { Type = "formula", X = 2, Y = 30, W = 60, H = 5, Formula = "Item.MRP - Item.Rate",
                Text = "You save ₹", Format = "0.00", HideWhenZero = true, FontSizePt = sn10, Bold = true },
            new LayoutElement { Type = "barcode", X = 62, Y = 18, W = 36, H = 16, Field = "Item.Barcode",
                Symbology = "code128", ShowBarcodeText = true, FontSizePt = sn7 },
            Fld(2, 42, 96, 4, "Company.Name", sn7, align: "left")
        });
        // This is single-label roll stock, 100 mm wide, with no margins or gaps.
        return new PrintLayoutDefinition
        {
            Page = new PageSetup
            {
                WidthMm = 100, HeightMm = 0,
                MarginTopMm = 0, MarginBottomMm = 0, MarginLeftMm = 0, MarginRightMm = 0,
                LabelWidthMm = 100, LabelHeightMm = 50, Across = 1, Down = 1, GapXMm = 0, GapYMm = 0,
                FontSizePt = 9
            },
            Bands = new List<LayoutBand> { band }
        };
    }

    /// <summary>
    /// Generic laser sheet (plain text + barcode - honest on a plain printer because the
    /// preprinted border stock guarantees alignment). <paramref name="lw"/>/<paramref name="lh"/>
    /// are the label size in mm.
    /// </summary>
    private static PrintLayoutDefinition SheetLabels(decimal lw, decimal lh, int across, int down,
        decimal marginTop, decimal marginLeft, decimal gapX, decimal gapY)
        => new PrintLayoutDefinition
        {
            Page = new PageSetup
            {
                WidthMm = 210, HeightMm = 297,
                MarginTopMm = marginTop, MarginBottomMm = marginTop, MarginLeftMm = marginLeft, MarginRightMm = marginLeft,
                LabelWidthMm = lw, LabelHeightMm = lh, Across = across, Down = down, GapXMm = gapX, GapYMm = gapY,
                FontSizePt = 8
            },
            Bands = new List<LayoutBand> { LabelBand(lw, lh) }
        };

    /// <summary>Single-label roll stock (one label across, an open-ended page) with the given label height.</summary>
    private static PrintLayoutDefinition Roll(decimal lw, decimal lh, decimal fontPt, params LayoutElement[] elements)
    {
        // The band height is the label height, and the caller's elements are added as given, in
        // order.
        var band = new LayoutBand { Kind = "label", HeightMm = lh };
        // The params array lets each roll label pass its elements inline after the size arguments.
        band.Elements.AddRange(elements);
        // The page is exactly one label wide. There are no margins or gaps, one label across and
        // one down, and the page height is zero.
        return new PrintLayoutDefinition
        {
            Page = new PageSetup
            {
                WidthMm = lw, HeightMm = 0,
                MarginTopMm = 0, MarginBottomMm = 0, MarginLeftMm = 0, MarginRightMm = 0,
                LabelWidthMm = lw, LabelHeightMm = lh, Across = 1, Down = 1, GapXMm = 0, GapYMm = 0,
                FontSizePt = fontPt
            },
            Bands = new List<LayoutBand> { band }
        };
    }

    /// <summary>50 x 25 mm: a QR code carrying the item barcode (scans from any phone, or a 2D barcode scanner) with company, item name, barcode text, MRP and our price beside it.</summary>
    private static PrintLayoutDefinition QrLabel()
    {
        // These are font-size locals in points for the item name and the price.
        int sn7 = 7, sn10 = 10;
        // The QR is 21 mm square at x 1.5..22.5 and encodes the value of Item.Barcode. The text
        // column starts at x 24 and is 25 mm wide, ending at 49 inside the 50 mm label. From top
        // to bottom it holds company, wrapped name, barcode text, MRP and price.
        return Roll(50, 25, 7,
            new LayoutElement { Type = "qrcode", X = 1.5m, Y = 2, W = 21, H = 21, Field = "Item.Barcode" },
            // the text column to the right of the QR
            Fld(24, 1, 25, 2.8m, "Company.Name", 5.5m, bold: false, align: "left"),
            Fld(24, 3.8m, 25, 7.2m, "Item.Name", sn7, bold: true, align: "left", wrap: true),
            Fld(24, 11.2m, 25, 3, "Item.Barcode", 5.5m, bold: false, align: "left"),
            Txt(24, 14.6m, 25, 3.6m, "MRP ₹{Item.MRP:0.00}", 6.5m, bold: false, align: "left"),
            Txt(24, 18.4m, 25, 5, "₹{Item.Rate:0.00}", sn10, bold: true, align: "left"));
    }

    /// <summary>40 x 70 mm hang tag (clothing / footwear / accessories): brand, item and style code, short description, the item barcode with its text, the MRP (with taxes) and the item group.</summary>
    private static PrintLayoutDefinition GarmentTag()
    {
        // These are font-size locals in points. The 16 pt size is the MRP.
        int sn9 = 9, sn7 = 7, sn6 = 6, sn8 = 8, sn16 = 16;
        // Everything is centred on 38 mm of usable width, x 1..39, on the 40 mm tag. A short 28 mm
        // rule at x 6..34 separates the brand from the item. The style code hides when empty. The
        // barcode takes y 30..44, and the MRP block below runs down to the item group line at
        // 64..67.5 mm.
        return Roll(40, 70, 7,
            Fld(1, 2, 38, 5, "Company.Name", sn9, bold: true, align: "center"),
            Ln(6, 8, 28, 0, 0.5m),
            Fld(1, 10, 38, 8, "Item.Name", sn8, bold: true, align: "center", wrap: true),
            Fld(1, 18.5m, 38, 3.5m, "Item.Code", 6.5m, bold: false, align: "center", caption: "Style: ", hideZero: true),
            Fld(1, 22, 38, 7, "Item.Description", 6.5m, bold: false, align: "center", wrap: true),
            new LayoutElement { Type = "barcode", X = 2, Y = 30, W = 36, H = 14, Field = "Item.Barcode",
                Symbology = "code128", ShowBarcodeText = true, FontSizePt = sn6 },
            Txt(1, 47, 38, 4, "M.R.P.", sn7, bold: true, align: "center"),
            Txt(1, 51, 38, 8, "₹{Item.MRP:0.00}", sn16, bold: true, align: "center"),
            Txt(1, 60, 38, 3.5m, "(Inclusive of all taxes)", sn6, align: "center"),
            Fld(1, 64, 38, 3.5m, "Item.Group", sn6, align: "center"));
    }

    /// <summary>75 x 50 mm packaged-commodity label (legal metrology): item name, MRP incl. of all taxes, batch and best-before dates, barcode and customer care.</summary>
    private static PrintLayoutDefinition PackagedLabel()
    {
        // These are font-size locals in points for the name, the MRP and the small print.
        int sn10 = 10, sn11 = 11, sn6 = 6;
        // The top half is in two columns: MRP, batch and dates on the left (x 2..40) and the
        // barcode on the right (x 41..73). The batch and the two dates are fields with
        // HideWhenZero, and the dates use the format "dd-MM-yyyy". Below a rule at 30 mm, the
        // packer's name, address, phone and email run across the full 71 mm width.
        return Roll(75, 50, 7,
            Fld(2, 1.5m, 71, 5.5m, "Item.Name", sn10, bold: true, align: "left", wrap: true),
            Txt(2, 8, 38, 6, "MRP ₹{Item.MRP:0.00}", sn11, bold: true, align: "left"),
            Txt(2, 14, 38, 3.5m, "(Incl. of all taxes)", sn6, align: "left"),
            Fld(2, 18, 38, 3.5m, "Item.Batch", 6.5m, bold: false, align: "left", caption: "Batch No: ", hideZero: true),
            Fld(2, 21.5m, 38, 3.5m, "Item.MfgDate", 6.5m, bold: false, align: "left", caption: "Mfg / Packed: ", format: "dd-MM-yyyy", hideZero: true),
            Fld(2, 25, 38, 3.5m, "Item.ExpDate", 6.5m, bold: true, align: "left", caption: "Best before: ", format: "dd-MM-yyyy", hideZero: true),
            new LayoutElement { Type = "barcode", X = 41, Y = 8, W = 32, H = 18, Field = "Item.Barcode",
                Symbology = "code128", ShowBarcodeText = true, FontSizePt = sn6 },
            Ln(2, 30, 71, 0, 0.5m),
            Txt(2, 31, 71, 3.5m, "Packed & marketed by: {Company.Name}", 6.5m, bold: true, align: "left"),
            Fld(2, 34.5m, 71, 7, "Company.Address", sn6, align: "left", wrap: true),
            Fld(2, 42, 71, 3.5m, "Company.Phone", sn6, bold: false, align: "left", caption: "Customer care: ", hideZero: true),
            Fld(2, 45.5m, 71, 3.5m, "Company.Email", sn6, bold: false, align: "left", hideZero: true));
    }

    /// <summary>
    /// This is the shared band for barcode stock, used by Label, the A4 sheets and SheetLabels.
    /// Every position is derived from the label width and height, so one layout scales across label
    /// sizes.
    /// </summary>
    private static LayoutBand LabelBand(decimal lw, decimal lh)
    {
        // The threshold is 23 mm. The 21.2 mm labels of the 65-up A4 sheet are compact, while 25,
        // 29.7, 33.9 and 42.3 mm labels are not.
        bool compact = lh < 23;   // short labels get smaller text and a shorter barcode
        // The band is exactly one label tall.
        var band = new LayoutBand { Kind = "label", HeightMm = lh };
        // The barcode starts at 6.6 mm and its height shrinks with the label. On a 25 mm label it
        // is 25 - 12.6 = 12.4 mm tall, ending at 19.0, just above the price row at 25 - 5.2 =
        // 19.8. On a compact 21.2 mm label it is 9.8 mm, ending at 16.4, and the prices start at
        // 16.8. The MRP and the selling price each take half of lw - 2; on a 50 mm label that is
        // 24 mm each.
        band.Elements.AddRange(new[]
        {
            Fld(1, 0.6m, lw - 2, 2.8m, "Company.Name", compact ? 5m : 5.5m, align: "center"),
            Fld(1, 3.2m, lw - 2, 3.2m, "Item.Name", compact ? 6 : 7, bold: true, align: "center"),
            new LayoutElement { Type = "barcode", X = 2, Y = 6.6m, W = lw - 4, H = lh - (compact ? 11.4m : 12.6m),
                Field = "Item.Barcode", Symbology = "code128", ShowBarcodeText = true, FontSizePt = compact ? 5.5m : 6 },
            Txt(1, lh - (compact ? 4.4m : 5.2m), (lw - 2) / 2, compact ? 3.8m : 4.4m, "MRP ₹{Item.MRP:0.00}", compact ? 6.0m : 7, bold: true, align: "left"),
            Txt(1 + (lw - 2) / 2, lh - (compact ? 4.4m : 5.2m), (lw - 2) / 2, compact ? 3.8m : 4.4m, "₹{Item.Rate:0.00}",
                compact ? 6.5m : 8, bold: true, align: "right")
        });
        // The band is returned to the caller, which places it in a page setup that decides how
        // many labels sit across.
        return band;
    }
}
