using BranoRel.Domain.Entities.Inventory;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Common.Interfaces;

/// <summary>
/// The stock and price-list tables the MarketConnect feeds read. The application database context
/// provides them (see <see cref="IApplicationDbContext"/>).
/// </summary>
public interface IErpDbContext
{
    DbSet<StockItem> StockItems { get; }
    DbSet<PriceList> PriceLists { get; }
    DbSet<PriceListItem> PriceListItems { get; }
    DbSet<CustomerPriceListAssignment> CustomerPriceListAssignments { get; }
}
