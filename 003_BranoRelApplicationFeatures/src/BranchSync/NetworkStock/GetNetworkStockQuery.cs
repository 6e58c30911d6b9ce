using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.BranchSync.NetworkStock;

/// <summary>
/// Consulta de stock de rede da empresa: por produto, com o saldo em cada filial.
/// Filtros: busca, só ruptura na filial, grupo, filial de origem e só o que
/// está disponível em outra filial.
/// </summary>
public sealed record GetNetworkStockQuery(
    Guid CompanyId,
    string? Search = null,
    bool OnlyShortHere = false,
    Guid? StockItemId = null,
    int Page = 1,
    int PageSize = 5000,
    string? GroupName = null,
    Guid? StockGroupId = null,
    Guid? BranchId = null,
    bool OnlyHeldElsewhere = false,
    NetworkStockSort Sort = NetworkStockSort.Name) : IRequest<NetworkStockDto>, ICompanyScopedRequest;
