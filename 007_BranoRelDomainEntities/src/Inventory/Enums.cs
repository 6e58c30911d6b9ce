/*
 * Basis and period options for schemes, each numbered from 1.
 */
namespace BranoRel.Domain.Entities.Inventory;

public enum SchemeBasis { PurchaseValue = 1, PurchaseQuantity = 2 }

public enum SchemePeriod { Monthly = 1, Quarterly = 2, HalfYearly = 3, Yearly = 4, WholeScheme = 5 }
