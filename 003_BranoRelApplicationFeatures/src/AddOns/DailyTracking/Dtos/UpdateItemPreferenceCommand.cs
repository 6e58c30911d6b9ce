using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.AddOns;
using MediatR;

namespace BranoRel.Application.Features.AddOns.DailyTracking.Dtos
{
    /// <summary>
    /// Add / update (or quick‑toggle favourite) one preference.
    /// </summary>
    public record UpdateItemPreferenceCommand(
        Guid             CompanyId,
        Guid             StockItemId,
        bool             IsFavourite,
        AddOnItemType    ItemType,
        decimal          PcsInBox,
        string?          PackingType,
        decimal          BundleWeight,
        string?          Uom,
        decimal          PcsInKg,
        decimal          MinOrderLevel,
        decimal          StandardCostRate,
        int              DisplayOrder) : IRequest<ItemPreferenceDto>, ICompanyScopedRequest;
}
