namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// Paper a <see cref="PrintProfile"/> prints on. A4 is the zero value; the other names the
/// screens use are the same values.
/// </summary>
public enum PrintLayout
{
    A4,
    A5,
    Letter,
    Thermal58,
    Thermal80,
    DotMatrix80,
    DotMatrix132,

    Standard = A4,
    Page = A4,
    A5Sheet = A5,
    ThermalNarrow = Thermal58,
    Pos58mm = Thermal58,
    Thermal = Thermal80,
}

/// <summary>What happens after a voucher is saved (<see cref="PrintProfile.AfterSave"/>).</summary>
public enum AfterSaveAction
{
    Preview,
    Print,
    Skip,
    /// <summary>Ask each time.</summary>
    Ask,

    PrintPreview = Preview,
    PrintDirect = Print,
    None = Skip,
}

/// <summary>Invoice design of a <see cref="PrintProfile"/>; company templates print the tax invoice.</summary>
public enum InvoiceDesign
{
    Standard,
    TaxInvoice,
}

/// <summary>How the tax summary under the totals is laid out.</summary>
public enum TaxSummaryStyle
{
    Classic,
    RateTable,
}

/// <summary>Roll width of an ESC/POS receipt printer.</summary>
public enum ThermalPaperWidth
{
    Width58mm,
    Width80mm,
}

/// <summary>Which part of a profile <see cref="CompanyPrintTemplates.WriteInto(string?, PrintProfile, ProfileWritePart)"/> writes.</summary>
public enum ProfileWritePart
{
    /// <summary>Everything.</summary>
    All,
    /// <summary>The content only: not the after-save action and copies.</summary>
    Content,
    /// <summary>Only the after-save action and copies.</summary>
    Printer,

    Everything = All,
}
