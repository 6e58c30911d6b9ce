/*
 * Records that describe a route collection sheet, where each customer carries its own bills and
 * derives its total pending amount from them.
 */
namespace BranoRel.Application.Features.RouteCollections;

public record RouteCollectionBillDto(
    string BillReference,
    string? InvoiceNumber,
    DateOnly? BillDate,
    DateOnly? DueDate,
    int? OverdueDays,
    decimal OriginalAmount,
    decimal PendingAmount,
    bool IsOnAccount,
    bool OnSheet
);

public record RouteCollectionCustomerDto(
    Guid LedgerId,
    string Name,
    string? Phone,
    string? Address,
    int Sequence,
    decimal Balance,
    decimal Advance,
    decimal CollectedToday,
    List<RouteCollectionBillDto> Bills
)
{
    /// <summary>
    /// Recomputed on each read from every bill's PendingAmount; an empty Bills list gives zero.
    /// </summary>
    public decimal TotalPending => Bills.Sum(b => b.PendingAmount);
}
