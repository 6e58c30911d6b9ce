/*
 * Immutable records describing one e-invoice payload: EInvoiceDto nests transaction, document,
 * seller, buyer, item and value details, while the shipping and dispatch blocks are optional and
 * default to null when left out.
 */
using System.Text.Json.Serialization;

namespace BranoRel.Application.Features.Vouchers.Dtos;

// =============================================================
// GST e-Invoice payload (the JSON the NIC IRP accepts).
// =============================================================

public record EInvoiceDto(
    string Version,
    EInvoiceTranDtlsDto TranDtls,
    EInvoiceDocDtlsDto DocDtls,
    EInvoicePartyDtlsDto SellerDtls,
    EInvoicePartyDtlsDto BuyerDtls,
    IReadOnlyList<EInvoiceItemDto> ItemList,
    EInvoiceValDtlsDto ValDtls,
    EInvoiceShipDtlsDto? ShipDtls = null,
    EInvoiceDispDtlsDto? DispDtls = null);

public record EInvoiceTranDtlsDto(
    string TaxSch,
    string SupTyp,
    string RegRev,
    string IgstOnIntra);

/// <summary>
/// Document number and date are plain strings, so no format is checked here.
/// </summary>
public record EInvoiceDocDtlsDto(
    string Typ,
    string No,
    string Dt);
