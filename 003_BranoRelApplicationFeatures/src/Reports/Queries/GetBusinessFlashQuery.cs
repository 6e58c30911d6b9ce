using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Requête pour obtenir le rapport Business Flash.
/// </summary>
public record GetBusinessFlashQuery(
    Guid CompanyId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    bool ShowCosts = false
) : IRequest<BusinessFlashDto>, ICompanyScopedRequest;
