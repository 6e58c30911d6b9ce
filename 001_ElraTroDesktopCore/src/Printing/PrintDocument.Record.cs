using System;
using System.Collections.Generic;

namespace ElraTro.Desktop.Core.Printing;

/// <summary>
/// A prepared document ready to print.
/// </summary>
/// <param name="Title">Document label, e.g. "TAX INVOICE", "ESTIMATE", "VOUCHER".</param>
/// <param name="Company">Header company block.</param>
/// <param name="Number">Formatted number, e.g. "INV/25-26/48".</param>
/// <param name="Date">Document date.</param>
/// <param name="Party">Bill To party, or null for documents without one (e.g. internal vouchers).</param>
/// <param name="Items">Stock-item lines.</param>
/// <param name="Ledgers">Ledger lines.</param>
/// <param name="Taxes">Ordered tax totals, e.g. CGST/SGST/IGST.</param>
/// <param name="Taxable">Taxable subtotal.</param>
/// <param name="RoundOff">Signed round-off amount.</param>
/// <param name="Total">Grand total.</param>
/// <param name="AmountInWords">e.g. "RUPEES ONE HUNDRED TWENTY THREE ONLY".</param>
/// <param name="Narration">Footer narration.</param>
/// <param name="Reference">Voucher reference/challan number.</param>
/// <param name="PartyBalance">Pre-formatted outstanding balance for the party.</param>
/// <param name="ShipTo">Optional separate ship-to address.</param>
/// <param name="Irn">E-invoice IRN.</param>
/// <param name="Declaration">Declaration text.</param>
/// <param name="Jurisdiction">"Subject to … Jurisdiction" footer line.</param>
/// <param name="Details">Optional transaction metadata.</param>
/// <param name="Pos">Optional POS metadata.</param>
/// <param name="Voucher">Optional accounting voucher.</param>
public sealed record PrintDocument(
    string Title,
    PrintCompany Company,
    string Number,
    DateOnly Date,
    PrintParty? Party,
    IReadOnlyList<PrintItemLine> Items,
    IReadOnlyList<PrintLedgerLine> Ledgers,
    IReadOnlyList<(string Label, decimal Amount)> Taxes,
    decimal Taxable,
    decimal RoundOff,
    decimal Total,
    string AmountInWords,
    string? Narration = null,
    string? Reference = null,
    string? PartyBalance = null,
    PrintParty? ShipTo = null,
    string? Irn = null,
    string? Declaration = null,
    string? Jurisdiction = null,
    PrintInvoiceDetails? Details = null,
    PrintPosDetails? Pos = null,
    AccountingVoucherModel? Voucher = null);
