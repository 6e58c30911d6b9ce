using System;
using System.Collections.Generic;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Returns the company's GP→P&amp;L template as an editor model.
/// </summary>
public record GetGpPlConfigQuery(Guid CompanyId)
    : IRequest<IReadOnlyList<GpPlHeadConfigDto>>, ICompanyScopedRequest;
