using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// En İyi {Limit} Müşteriler (Ay ve Yıl).
/// </summary>
public record GetTopCustomersMonthAndYearQuery(
    Guid CompanyId,
    int Limit = 10,
    Guid? AccountGroupId = null) : IRequest<TopCustomersMonthAndYearDto>, ICompanyScopedRequest;
