/*
 * Describes one stock line requested for transfer; Rate defaults to zero when omitted.
 */
namespace BranoRel.Application.Features.InterBranchTransfers.Dtos;

public record TransferItemInput(
    Guid StockItemId,
    string ItemCode,
    string ItemName,
    decimal RequestedQuantity,
    string Unit,
    decimal Rate = 0);
