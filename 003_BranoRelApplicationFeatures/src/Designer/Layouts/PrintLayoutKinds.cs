namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>The kinds of print layout: a document print or a barcode label sheet.</summary>
public static class PrintLayoutKinds
{
    public const string Document = "Document";
    public const string BarcodeLabel = "BarcodeLabel";
    public static readonly string[] All = { Document, BarcodeLabel };
}

/// <summary>The kinds of band a layout is made of.</summary>
public static class BandKinds
{
    public const string PageHeader = "pageHeader";
    public const string Header = "header";
    public const string Detail = "detail";
    public const string Footer = "footer";
    public const string PageFooter = "pageFooter";
    public const string Label = "label";
    public static readonly string[] All = { PageHeader, Header, Detail, Footer, PageFooter, Label };
}

/// <summary>The kinds of element a band can hold.</summary>
public static class ElementTypes
{
    public const string Text = "text";
    public const string Field = "field";
    public const string Formula = "formula";
    public const string Line = "line";
    public const string Box = "box";
    public const string Image = "image";
    public const string Barcode = "barcode";
    public const string QrCode = "qrcode";
    public static readonly string[] All = { Text, Field, Formula, Line, Box, Image, Barcode, QrCode };
}

/// <summary>The row sources a detail band can print (see <see cref="DesignerDocumentData.RowsOf"/>).</summary>
public static class DetailSources
{
    public static readonly string[] All = { "items", "ledgers", "hsn", "taxrates", "tenders", "bills" };
}
