using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Party;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Quotations;

/// <summary>
/// Save a quotation's details;
/// <paramref name="IsNew"/> marks the first save of a fresh draft.
/// </summary>
public record SaveQuotationDetailsCommand(
    Guid CompanyId,
    Guid VoucherId,
    SaveQuotationDetailsRequest Details,
    bool IsNew = false) : IRequest<QuotationDetailsDto>, ICompanyScopedRequest;
