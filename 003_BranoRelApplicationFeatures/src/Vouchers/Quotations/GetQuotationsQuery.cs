/*
 * Defines the request for listing a company's quotations, carrying optional from and to dates.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Quotations;

public record GetQuotationsQuery(Guid CompanyId, DateOnly? FromDate, DateOnly? ToDate)
    : IRequest<IReadOnlyList<QuotationListItemDto>>, ICompanyScopedRequest;
