using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Quotations;

/// <summary>
/// Last-used sales prices of the given stock items.
/// </summary>
public record GetLastDpPricesQuery(Guid CompanyId, IReadOnlyList<Guid> StockItemIds)
    : IRequest<IReadOnlyList<LastDpPriceDto>>, ICompanyScopedRequest;
