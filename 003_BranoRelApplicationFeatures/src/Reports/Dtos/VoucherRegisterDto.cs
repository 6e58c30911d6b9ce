namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>
/// Sales Register / Purchase Register list report over a date range,
/// enriched with party GST + India fields (CGST/SGST/IGST split,
/// e-way bill, vehicle).
/// </summary>
public record VoucherRegisterDto(
    DateOnly                          FromDate,
    DateOnly                          ToDate,
    IReadOnlyList<VoucherRegisterLineDto> Lines,
    decimal                           Total);

/// <summary>
/// One row of the register. The first six values are required; every later parameter defaults to
/// null, so a caller only sets the columns that apply to its voucher type and leaves the rest
/// unset. Null here means "no value for this row", not zero, so totals or exports that read these
/// fields must treat null separately from 0. Record equality compares all fields, including the
/// nullable ones.
/// </summary>
public record VoucherRegisterLineDto(
    Guid    VoucherId,
    DateOnly VoucherDate,
    string  VoucherNumber,
    string  PartyName,
    string? Narration,
    decimal Amount,
    // Sales-only profitability columns (Tally-style Amount / Cost / Profit /
    // Profit%). Populated for FT1 + FT2 + FT3 rows; null for purchase,
    // receipt, payment, journal voucher types.
    decimal?  Cogs                = null,
    decimal?  GrossProfit         = null,
    decimal?  GrossProfitPercent  = null,
    // India + analytics enrichment.
    string?  VoucherTypeName       = null,
    string?  PartyGstin            = null,
    string?  PartyState            = null,
    string?  ReferenceNumber       = null,
    decimal? Quantity              = null,
    decimal? TaxableValue          = null,
    decimal? Discount              = null,
    decimal? OtherCharges          = null,
    decimal? Cgst                  = null,
    decimal? Sgst                  = null,
    decimal? Igst                  = null,
    decimal? Cess                  = null,
    decimal? TaxAmount             = null,
    decimal? RoundOff              = null,
    decimal? PaidAmount            = null,
    decimal? BalanceAmount         = null,
    string?  SalesmanName          = null,
    string?  RouteName             = null,
    string?  CashierName           = null,
    string?  VehicleNumber         = null);
