using ElraTro.Desktop.Core;
using ElraTro.Desktop.Core.Printing;

namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// Per-document-type print profile — what goes on the print, and to which printer.
/// </summary>
public sealed record PrintProfile
{
    /// <summary>
    /// Used by ConfirmationText whenever PartyConfirmationText is null, empty or only whitespace.
    /// </summary>
    public const string DefaultConfirmationText= "Received the above in good condition and confirm the balance shown.";

    /// <summary>Which transaction this configures — one of <see cref="Documents"/>.</summary>
    public string  Document            { get; init; } = "Sales";
    /// <summary>
    /// Left unset, this is the enum's zero value. Paper, PrintableMm and Columns map any layout
    /// they don't name to the A4 sizes and 80 columns.
    /// </summary>
    public PrintLayout Layout              { get; init; }

    /// <summary>
    /// The printer queue, or empty for the Windows default.
    /// </summary>
    public string  PrinterName         { get; init; }

    /// <summary>
    /// Copies to print.
    /// </summary>
    public int     Copies              { get; init; } = 1;

    /// <summary>
    /// Default() changes this for some documents: POS prints straight after saving, and receipts,
    /// payments and journals skip printing.
    /// </summary>
    public AfterSaveAction AfterSave       { get; init; } = AfterSaveAction.Preview;
    /// <summary>
    /// No default here, so it stays null unless a profile sets it.
    /// </summary>
    public string  Title               { get; init; }

    /// <summary>
    /// These section switches belong to the content half. WithContentOf takes them from the source
    /// profile, and WithPrinterPart leaves them as they are.
    /// </summary>
    public bool ShowLogo           { get; init; } = true;
    /// <summary>
    /// HSN codes on the tax summary.
    /// </summary>
    public bool ShowHsn            { get; init; } = true;
    /// <summary>
    /// The tax breakup table under the totals.
    /// </summary>
    public bool ShowTaxColumns     { get; init; } = true;
    /// <summary>
    /// Bank/account details.
    /// </summary>
    public bool ShowBankDetails    { get; init; } = true;
    /// <summary>
    /// This is separate from ShowUpiQr. Default() turns it off for vouchers but leaves the QR
    /// switch on.
    /// </summary>
    public bool ShowUpi            { get; init; } = true;
    /// <summary>UPI QR — on by default.</summary>
    public bool ShowUpiQr          { get; init; } = true;
    /// <summary>
    /// Off by default. Default() never turns it on for any document.
    /// </summary>
    public bool ShowPartyBalance   { get; init; }
    /// <summary>
    /// When printed, the wording comes from ConfirmationText.
    /// </summary>
    public bool ShowPartyConfirmation { get; init; }
    public string? PartyConfirmationText { get; init; }
    /// <summary>
    /// A custom text is trimmed before use. A blank one falls back to DefaultConfirmationText, so
    /// this never returns null.
    /// </summary>
    public string ConfirmationText =>
        !string.IsNullOrWhiteSpace(PartyConfirmationText) ? PartyConfirmationText!.Trim() : DefaultConfirmationText;
    public bool ShowSignature      { get; init; } = true;
    public bool ShowBillWise       { get; init; } = true;
    public bool ShowCollectedBy    { get; init; } = true;
    public bool ShowEntryDetails   { get; init; } = true;

    public string? HeaderNote          { get; init; }
    /// <summary>
    /// Default() sets this to null for receipts, payments and journals, so those start with no
    /// terms.
    /// </summary>
    public string? Terms               { get; init; } = "Goods once sold will not be taken back. Subject to local jurisdiction.";
    public string? Footer              { get; init; } = "Thank you for your business!";

    /// <summary>
    /// CutPaper and OpenDrawer are part of the printer half. WithPrinterPart copies them, and
    /// WithContentOf keeps the target's own values.
    /// </summary>
    public bool CutPaper           { get; init; } = true;
    /// <summary>
    /// Only the POS default turns this on.
    /// </summary>
    public bool OpenDrawer         { get; init; }
    /// <summary>
    /// Left unset, this is the enum's zero value. WithContentOf takes it from the source profile.
    /// </summary>
    public InvoiceDesign Design            { get; init; }
    /// <summary>Item-specification lines under the product name.</summary>
    public bool ShowItemDescription { get; init; } = true;
    /// <summary>Cashier/POS payment rows.</summary>
    public bool ShowTenderBreakup   { get; init; } = true;
    /// <summary>CGST/SGST/IGST columns and HSN in the row table.</summary>
    public bool ShowTaxBreakup      { get; init; } = true;
    /// <summary>
    /// Left unset, this is the enum's zero value.
    /// </summary>
    public TaxSummaryStyle TaxSummaryStyle { get; init; }

    /// <summary>Anything not printed in text mode.</summary>
    public bool IsPagePrinter => !IsTextPrinter;

    /// <summary>
    /// Replace the printer half of this profile with <paramref name="source"/>'s.
    ///
    /// Deliberately the whole set (layout and printer), because "this document goes
    /// to printer X on paper Y" is read off one place.
    /// </summary>
    public PrintProfile WithPrinterPart(PrintProfile source) => this with
    {
        Layout        = source.Layout,
        PrinterName   = source.PrinterName,
        Copies        = source.Copies,
        AfterSave     = source.AfterSave,
        CutPaper      = source.CutPaper,
        OpenDrawer    = source.OpenDrawer,
    };

    /// <summary>
    /// Take everything else from <paramref name="source"/>, keeping this profile's
    /// Document, Layout, PrinterName, Copies, AfterSave, CutPaper and OpenDrawer.
    /// </summary>
    public PrintProfile WithContentOf(PrintProfile source) => source with
    {
        Document    = Document,
        Layout      = Layout,
        PrinterName = PrinterName,
        Copies      = Copies,
        AfterSave   = AfterSave,
        CutPaper    = CutPaper,
        OpenDrawer  = OpenDrawer,
    };


    /// <summary>Paper size for page printers.</summary>
    public (string PageCss, string PageSize, string CalloutClassName) Paper => Layout switch
    {
        PrintLayout.A5     => ("A5",     "148mm", "7mm"),
        PrintLayout.Letter => ("Letter", "216mm", "10mm"),
        _                  => ("A4",     "210mm", "10mm"),
    };

    /// <summary>Printable body width/height in mm, subtracted from the page box.</summary>
    public (decimal Width, decimal Height) PrintableMm => Layout switch
    {
        PrintLayout.A5     => (134m, 196m),
        PrintLayout.Letter => (195.9m, 259.4m),
        _                  => (190m, 277m),
    };

    /// <summary>
    /// These four layouts are the only text-mode ones. IsPagePrinter is the negation, so any layout
    /// added later counts as a page printer unless it is listed here.
    /// </summary>
    public bool IsTextPrinter => Layout is PrintLayout.Thermal58 or PrintLayout.Thermal80
                                          or PrintLayout.DotMatrix80 or PrintLayout.DotMatrix132;
    /// <summary>
    /// This is a subset of IsTextPrinter and never overlaps IsDotMatrix.
    /// </summary>
    public bool IsThermal     => Layout is PrintLayout.Thermal58 or PrintLayout.Thermal80;
    /// <summary>
    /// Columns gives 80 or 132 for these layouts, matching their names.
    /// </summary>
    public bool IsDotMatrix   => Layout is PrintLayout.DotMatrix80 or PrintLayout.DotMatrix132;

    /// <summary>
    /// Every document type that carries a print profile.
    /// </summary>
    public static readonly string[] Documents =
    [
        DocumentNames.Sales,    DocumentNames.Pos,       DocumentNames.Purchase,
        DocumentNames.SalesOrder, DocumentNames.Quotation, DocumentNames.DeliveryNote,
        DocumentNames.CreditNote, DocumentNames.DebitNote,
        DocumentNames.Receipt,    DocumentNames.Payment, DocumentNames.Journal,
    ];
    /// <summary>
    /// True on the documents printed for the customer: sales, POS, sales order,
    /// quotation and delivery note.
    /// </summary>
    public bool IsCustomerDocument => Document is DocumentNames.Sales or DocumentNames.Pos or DocumentNames.SalesOrder or DocumentNames.Quotation or DocumentNames.DeliveryNote;

    /// <summary>
    /// Printable columns per line for the text-mode generator — character cells of the
    /// actual font, not pixels, so the same value serves a 58mm strip and a 132-col form.
    /// </summary>
    public int Columns => Layout switch
    {
        PrintLayout.Thermal58    => 32,
        PrintLayout.Thermal80    => 48,
        PrintLayout.DotMatrix80  => 80,
        PrintLayout.DotMatrix132 => 132,
        _ => 80,
    };

    /// <summary>
    /// The default setup per document: a POS sale prints on the till roll on save,
    /// while receipts, payments and journals use A5 and leave the tax invoice parts off.
    /// </summary>
    public static PrintProfile Default(string document) => document switch
    {
        // The till strip is thermal and printed straight after saving.
        DocumentNames.Pos    => new() { Document = document, Layout = PrintLayout.Thermal80,
                                        AfterSave = AfterSaveAction.Print,
                                        ShowBankDetails = false, OpenDrawer = true },
        DocumentNames.Receipt or DocumentNames.Payment or DocumentNames.Journal => new() { Document = document, Layout = PrintLayout.A5,
                                        ShowHsn = false, ShowTaxColumns = false,
                                        ShowBankDetails = false, ShowUpi = false,
                                        AfterSave = AfterSaveAction.Skip, Terms = null },
        _ => new() { Document = document },
    };
}

public sealed record PrintParty(string? Name, string? Address, string? State, string? Gstin, string? Phone);
