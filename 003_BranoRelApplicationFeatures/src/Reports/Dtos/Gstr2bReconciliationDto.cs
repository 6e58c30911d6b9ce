/*
 * Immutable records with value equality that carry GSTR-2B reconciliation data: portal invoice
 * entries, matched pairs showing both books and portal figures, and lines found on only one side.
 */
namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Tax stays split into IGST, CGST and SGST amounts here, while the one-sided lines carry a single
/// TotalTax.
/// </summary>
public record Gstr2bEntryDto(
    string SupplierGstin,
    string SupplierName,
    string SupplierInvoiceNumber,
    DateOnly InvoiceDate,
    decimal TaxableValue,
    decimal IgstAmount,
    decimal CgstAmount,
    decimal SgstAmount);

/// <summary>
/// Difference is stored as supplied, not computed from the other fields.
/// </summary>
public record Gstr2bMatchedLineDto(
    Guid VoucherId,
    string SupplierGstin,
    string SupplierInvoiceNumber,
    string BookedVoucherNumber,
    decimal BooksTaxableValue,
    decimal PortalTaxableValue,
    decimal BooksTax,
    decimal PortalTax,
    decimal Difference);

public record Gstr2bMissingInBooksLineDto(
    string SupplierGstin,
    string SupplierName,
    string SupplierInvoiceNumber,
    DateOnly InvoiceDate,
    decimal TaxableValue,
    decimal TotalTax);

/// <summary>
/// VoucherId ties the line to a booked voucher; the missing-in-books record has no such id.
/// </summary>
public record Gstr2bMissingInPortalLineDto(
    Guid VoucherId,
    string SupplierGstin,
    string SupplierName,
    string BookedVoucherNumber,
    DateOnly VoucherDate,
    decimal TaxableValue,
    decimal TotalTax);
