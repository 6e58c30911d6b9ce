using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Inventory.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Inventory.Queries;

/// <summary>
/// Query untuk mendapatkan Stock Detail (Query) berdasarkan item spesifik.
/// </summary>
/// <param name="CompanyId">Company context</param>
/// <param name="StockItemId">StockItem ID</param>
/// <param name="FromDate">Tanggal mulai (optional)</param>
/// <param name="ToDate">Tanggal akhir (optional)</param>
/// <param name="PartyLedgerId">Filter per Pelanggan/Supplier (optional)</param>
public record GetStockItemQueryDetailQuery(
    Guid CompanyId,
    Guid StockItemId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    Guid? PartyLedgerId = null
) : IRequest<StockItemQueryDto>, ICompanyScopedRequest;
