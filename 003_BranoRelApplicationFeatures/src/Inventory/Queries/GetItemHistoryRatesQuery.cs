/*
 * Builds a per-stock-item rate for one company from item lines on posted vouchers: the lowest
 * positive rate for the purchase side, or the highest for the sales side. Item lines are joined to
 * their vouchers and filtered by company, posted status, voucher category and positive rate, then
 * grouped and aggregated in the database before a dictionary is built.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Queries
{
    /// <summary>
    /// Aggregated history rates: (stock item → min/max rate) across posted
    /// accounting vouchers of the specified direction.
    /// </summary>
    public record GetItemHistoryRatesQuery(
        Guid CompanyId,
        ItemHistoryRateSide Side) : IRequest<IReadOnlyDictionary<Guid, decimal>>, ICompanyScopedRequest;

    public class GetItemHistoryRatesQueryHandler
        : IRequestHandler<GetItemHistoryRatesQuery, IReadOnlyDictionary<Guid, decimal>>
    {
        /// <summary>
        /// Any side value other than Purchase falls through to these categories.
        /// </summary>
        private static readonly VoucherCategory[] SalesCategories = new[] { VoucherCategory.Sales, VoucherCategory.DeliveryNote };
        private static readonly VoucherCategory[] PurchaseCategories = new[] { VoucherCategory.Purchase };

        private readonly IApplicationDbContext _db;

        public GetItemHistoryRatesQueryHandler(IApplicationDbContext db)
        {
            _db = db;
        }

        public async Task<IReadOnlyDictionary<Guid, decimal>> Handle(
            GetItemHistoryRatesQuery request,
            CancellationToken cancellationToken)
        {
            var categories = request.Side == ItemHistoryRateSide.Purchase
                ? PurchaseCategories
                : SalesCategories;

            // Only composes the query; nothing runs until ToListAsync, and the categories array
            // becomes a set-membership filter in the database.
            var lines = _db.VoucherItemLines.AsNoTracking()
                .Join(_db.Vouchers.AsNoTracking(),
                    il => il.VoucherId,
                    v => v.Id,
                    (il, v) => new { il, v })
                .Where(x =>
                    x.v.CompanyId == request.CompanyId &&
                    (int)x.v.Status == (int)VoucherStatus.Posted &&
                    x.v.VoucherType != null &&
                    categories.Contains(x.v.VoucherType.Category) &&
                    x.il.Rate > 0)
                .Select(x => new
                {
                    StockItemId = x.il.StockItemId,
                    Rate = x.il.Rate,
                });

            // With purchase rates 12, 10 and 15 for one item the result is 10, while the sales
            // side gives 15; zero or negative rates were already filtered out, so they never
            // become the minimum.
            var rates = request.Side == ItemHistoryRateSide.Purchase
                ? await lines
                    .GroupBy(x => x.StockItemId)
                    .Select(g => new
                    {
                        Key = g.Key,
                        Rate = g.Min(x => x.Rate),
                    })
                    .ToListAsync(cancellationToken)
                : await lines
                    .GroupBy(x => x.StockItemId)
                    .Select(g => new
                    {
                        Key = g.Key,
                        Rate = g.Max(x => x.Rate),
                    })
                    .ToListAsync(cancellationToken);

            // Grouping guarantees unique keys; items with no qualifying line get no entry rather
            // than zero.
            return rates.ToDictionary(r => r.Key, r => r.Rate);
        }
    }
}
