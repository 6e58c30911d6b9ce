/*
 * Declares a company-scoped request whose result is a read-only list of invoice print template
 * DTOs.
 */
using BranoRel.Application.Features.Printing.Dtos;
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Printing.Queries;

public record GetInvoicePrintTemplatesQuery(Guid CompanyId) : IRequest<IReadOnlyList<InvoicePrintTemplateDto>>, ICompanyScopedRequest;
