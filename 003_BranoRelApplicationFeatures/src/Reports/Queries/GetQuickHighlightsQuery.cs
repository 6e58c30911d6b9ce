/*
 * Asks the mediator for quick highlights for the one company named by CompanyId.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetQuickHighlightsQuery(Guid CompanyId) : IRequest<QuickHighlightsDto>, ICompanyScopedRequest;
