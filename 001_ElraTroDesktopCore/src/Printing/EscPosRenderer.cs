namespace ElraTro.Desktop.Core.Printing;

/// <summary>Inputs for the branded ESC/POS sales receipt.</summary>
public record EscPosReceiptConfig(
    string StoreName,
    string? Address = null,
    string? Gstin = null,
    string? Phone = null,
    string? BillNumber = null,
    DateTime? BillDateTime = null,
    string? CashierName = null,
    string? CounterNumber = null,
    string? CustomerName = null,
    string? CustomerPhone = null,
    string Tagline = "Thank you for shopping with us!",
    string ReturnPolicy = "Goods once sold can be exchanged within 7 days with original receipt.",
    ThermalPaperWidth PaperWidth = ThermalPaperWidth.Width80mm,
    bool CutPaper = true,
    bool KickDrawer = true,
    string? UpiId = null,
    string? UpiPayeeName = null);

/// <summary>One sales line rendered on the receipt.</summary>
public record EscPosReceiptItem(
    string ItemName,
    decimal Quantity,
    string? Unit,
    decimal Rate,
    decimal Amount,
    decimal? TaxPercent = null,
    decimal? Discount = null,
    string? Description = null);

/// <summary>One tender line on the receipt.</summary>
public record EscPosTenderLine(string Mode, decimal Amount, string? Reference = null);
