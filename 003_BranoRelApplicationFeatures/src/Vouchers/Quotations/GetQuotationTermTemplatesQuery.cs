using MediatR;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.Vouchers.Quotations;

/// <summary>
/// The company's named blocks of "Terms and conditions" text.
/// </summary>
public record GetQuotationTermTemplatesQuery(Guid CompanyId)
    : IRequest<IReadOnlyList<QuotationTermTemplateDto>>, ICompanyScopedRequest;
