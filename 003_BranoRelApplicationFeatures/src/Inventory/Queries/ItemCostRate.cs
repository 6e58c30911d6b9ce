/*
 * Holds an item's cost rate, its basis and its material cost rate.
 */
namespace BranoRel.Application.Features.Inventory.Queries
{
  public sealed record ItemCostRate(decimal Rate, string Basis, bool IsManufactured, decimal? MaterialCostRate);
}
