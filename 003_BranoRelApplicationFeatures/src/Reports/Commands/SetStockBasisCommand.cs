/*
 * Stores a company's stock basis choice and returns both the stored choice and the basis that
 * really applies. The validator only requires a non-empty CompanyId. The handler sets the value on
 * the company, saves, and then asks StockBasisResolver for the effective basis.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Commands;

/// <summary>
/// Persists the company's stock-computation basis (used by Stock Summary reports):
/// <c>true</c> = ledger-driven live stock, <c>false</c> = voucher/movement based,
/// <c>null</c> = auto (the basis is resolved automatically).
/// </summary>
public record SetStockBasisCommand(Guid CompanyId, bool? UseStockLedger) : IRequest<StockBasisDto>, ICompanyScopedRequest;

public class SetStockBasisCommandValidator : AbstractValidator<SetStockBasisCommand>
{
    public SetStockBasisCommandValidator() => RuleFor(x => x.CompanyId).NotEmpty();
}

public class SetStockBasisCommandHandler(IApplicationDbContext db) : IRequestHandler<SetStockBasisCommand, StockBasisDto>
{
    public async Task<StockBasisDto> Handle(SetStockBasisCommand request, CancellationToken cancellationToken)
    {
        // The company is loaded with tracking so that SetStockBasis is written by the following
        // SaveChangesAsync; an unknown id throws NotFoundException.
        var company = await db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken)
                      ?? throw new NotFoundException(nameof(Company), request.CompanyId);
        company.SetStockBasis(request.UseStockLedger);
        await db.SaveChangesAsync(cancellationToken);

        // This runs after the save, so the resolver works from the updated company. A null request
        // is echoed back as null, while resolved.UseLedger gives the basis in force and IsAuto
        // marks it as chosen automatically.
        var resolved = await StockBasisResolver.ResolveAsync(db, request.CompanyId, cancellationToken);
        return new StockBasisDto(request.UseStockLedger, resolved.UseLedger, resolved.IsAuto);
    }
}
