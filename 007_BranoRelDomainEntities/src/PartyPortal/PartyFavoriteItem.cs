/*
 * Links a party ledger to a stock item it has marked as a favourite, within one company, with
 * navigation properties to both records.
 */
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Guards;

namespace BranoRel.Domain.Entities.PartyPortal;

public class PartyFavoriteItem : BaseAuditableEntity, ICompanyScoped
{
  public Guid CompanyId { get; private set; }

  public Guid LedgerId { get; private set; }
  public Ledger Ledger { get; private set; } = null!;

  public Guid StockItemId { get; private set; }
  public StockItem StockItem { get; private set; } = null!;

  private PartyFavoriteItem()
  {
  }

  /// <summary>
  /// All three ids go through Guard.AgainstEmpty, and the navigation properties are left unset
  /// here.
  /// </summary>
  public PartyFavoriteItem(Guid companyId, Guid ledgerId, Guid stockItemId)
  {
    CompanyId = Guard.AgainstEmpty(companyId);
    LedgerId = Guard.AgainstEmpty(ledgerId);
    StockItemId = Guard.AgainstEmpty(stockItemId);
  }
}
