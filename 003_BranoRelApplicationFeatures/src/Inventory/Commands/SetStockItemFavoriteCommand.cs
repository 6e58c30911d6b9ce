using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Commands
{
    /// <summary>
    /// Company-scoped request that sets or clears the favourite flag on stock item Id. It returns
    /// the item as a StockItemDto.
    /// </summary>
    public record SetStockItemFavoriteCommand(Guid CompanyId, Guid Id, bool IsFavorite) : IRequest<StockItemDto>, ICompanyScopedRequest;
}
