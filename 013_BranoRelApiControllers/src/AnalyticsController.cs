/*
 * Declares two request records that carry lists of stock item ids; one also carries an optional
 * ledger id.
 */
namespace BranoRel.Api.Controllers;

public record LastSaleRatesRequest(List<Guid> StockItemIds, Guid? PartyLedgerId);
public record LastDpPricesRequest(List<Guid> StockItemIds);
