/*
 * Declares the stock-items audit request and a validator that checks its company id and file path.
 */
using FluentValidation;
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport.Commands;

/// <summary>Standalone stock-items audit + import.</summary>
public record AuditTallyStockCommand(Guid CompanyId, string FilePath, DateOnly AsOfDate, bool Apply)
    : IRequest<TallyStockAuditDto>, ICompanyScopedRequest;

public class AuditTallyStockCommandValidator : AbstractValidator<AuditTallyStockCommand>
{
    public AuditTallyStockCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty. AsOfDate and Apply have no rules here.
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.FilePath).NotEmpty();
    }
}
