namespace BranoRel.Application.Features.Reports.Dtos;

/// <summary>One (Place of Supply state, amount) line of the 3.2 table.</summary>
public record Gstr3bInterStateSupplyLineDto(
    string PlaceOfSupplyState,
    string PlaceOfSupplyStateCode,
    decimal TaxableValue,
    decimal IgstAmount);

/// <summary>Input tax credit amounts grouped by tax type.</summary>
public record Gstr3bItcDto(
    decimal IgstAmount,
    decimal CgstAmount,
    decimal SgstAmount,
    decimal CessAmount);

/// <summary>
/// GSTR-3B summary return for a company and period: outward taxable supplies,
/// inter-state supplies by Place of Supply, eligible ITC as per books, exempt,
/// nil-rated and non-GST values, import ITC and the net tax payable.
/// </summary>
public record Gstr3bDto(
    Guid CompanyId,
    DateOnly FromDate,
    DateOnly ToDate,
    string CompanyGstin,
    Gstr3bOutwardSupplyDto OutwardTaxableSupplies,
    IReadOnlyList<Gstr3bInterStateSupplyLineDto> InterStateSuppliesToUnregistered,
    Gstr3bItcDto EligibleItcAsPerBooks,
    decimal ExemptNilNonGstInwardValue,
    decimal NetTaxPayable,
    decimal ZeroRatedOutwardValue = 0m,
    decimal NilRatedOutwardValue = 0m,
    decimal ZeroRatedIgst = 0m,
    decimal ExemptNilInwardInter = 0m,
    decimal ExemptNilInwardIntra = 0m,
    Gstr3bItcDto? ImportGoodsItc = null,
    IReadOnlyList<Gstr3bInterStateSupplyLineDto>? InterStateSuppliesToComposition = null,
    IReadOnlyList<Gstr3bInterStateSupplyLineDto>? InterStateSuppliesToUinHolders = null);
