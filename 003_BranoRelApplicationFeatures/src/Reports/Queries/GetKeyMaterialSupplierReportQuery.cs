/*
 * Request for a company-scoped key material supplier report, with optional start and end dates and
 * an optional item group filter.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Inventory;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetKeyMaterialSupplierReportQuery(
    Guid CompanyId,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    Guid? ItemGroupId = null) : IRequest<KeyMaterialSupplierReportDto>, ICompanyScopedRequest;
