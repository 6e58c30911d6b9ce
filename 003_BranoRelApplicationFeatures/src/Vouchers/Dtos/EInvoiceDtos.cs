/*
 * Positional records carrying e-invoice party, shipping, dispatch and item values as plain data
 * with value equality; nothing is validated or computed here.
 */
namespace BranoRel.Application.Features.Vouchers.Dtos;

/// <summary>
/// Pos is the only optional member and defaults to null.
/// </summary>
public record EInvoicePartyDtlsDto(
    string  Gstin,
    string  LglNm,
    string  Addr1,
    string  Loc,
    string  Pin,
    string  Stcd,
    string  Ph,
    string  Em,
    string? Pos = null);

public record EInvoiceShipDtlsDto(
    string  Gstin,
    string  LglNm,
    string  Addr1,
    string  Loc,
    string  Pin,
    string  Stcd);

public record EInvoiceDispDtlsDto(
    string  Nm,
    string  Addr1,
    string  Loc,
    string  Pin,
    string  Stcd);

/// <summary>
/// Amounts are stored as given, not derived from Qty or UnitPrice.
/// </summary>
public record EInvoiceItemDto(
    string  SlNo,
    string  PrdDesc,
    string  IsServc,
    string? HsnCd,
    decimal Qty,
    string? Unit,
    decimal UnitPrice,
    decimal TotAmt,
    decimal AssAmt,
    decimal GstRt,
    decimal IgstAmt,
    decimal CgstAmt,
    decimal SgstAmt,
    decimal TotItemVal);
