using System;

namespace BranoRel.Application.Features.PartyPortal.Dtos;

/// <summary>
/// One item line as the party sees it. Same identity (BranoRel-stamped GUIDs) as the admin gross
/// section so a stock-item id from this list still resolves cleanly inside
/// any future party-side helpdesk ticket.
/// </summary>
public record PartyOrderDetailLineDto(
    Guid     StockItemId,
    string   StockItemName,
    string   UnitSymbol,
    decimal  Quantity,
    decimal  Rate,
    decimal? GstRatePercent,
    decimal  RateInclTax,
    decimal  Amount,
    decimal  AmountInclTax);
