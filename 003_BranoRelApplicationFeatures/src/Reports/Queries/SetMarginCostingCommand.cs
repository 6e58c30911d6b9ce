/*
 * Changes a company's margin costing settings. The validator rejects an empty company id and any
 * method or cost string that MarginCostingInfo.TryParse cannot parse. The handler loads the
 * tracked company, parses both strings, applies them through SetMarginCosting, saves, and returns
 * the stored settings as a MarginCostingDto.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public record SetMarginCostingCommand(
    Guid CompanyId,
    string Method,
    string ProductionCost) : IRequest<MarginCostingDto>, ICompanyScopedRequest;

public class SetMarginCostingCommandValidator : AbstractValidator<SetMarginCostingCommand>
{
    public SetMarginCostingCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Method)
            .Must(m => MarginCostingInfo.TryParse<MarginCostingMethod>(m, out _))
            .WithMessage("Unknown margin method. Use Fifo, WeightedAverage, LastPurchase or ItemMasterRate.");
        RuleFor(x => x.ProductionCost)
            .Must(p => MarginCostingInfo.TryParse<ProductionCostBasis>(p, out _))
            .WithMessage("Unknown production cost basis. Use ActualMaterialCost or JournalRate.");
    }
}

public class SetMarginCostingCommandHandler : IRequestHandler<SetMarginCostingCommand, MarginCostingDto>
{
    private readonly IApplicationDbContext _db;
    public SetMarginCostingCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<MarginCostingDto> Handle(SetMarginCostingCommand request, CancellationToken cancellationToken)
    {
        // The company is loaded with tracking, unlike in the read query, so that SaveChangesAsync
        // persists the change made by SetMarginCosting.
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Company), request.CompanyId);

        // Parsing again yields the typed values and still throws ValidationException on an
        // unparsable string, so the handler does not depend on the validator having run.
        if (!MarginCostingInfo.TryParse<MarginCostingMethod>(request.Method, out var method))
            throw new FluentValidation.ValidationException("Unknown margin method.");
        if (!MarginCostingInfo.TryParse<ProductionCostBasis>(request.ProductionCost, out var cost))
            throw new FluentValidation.ValidationException("Unknown production cost basis.");

        company.SetMarginCosting(method, cost);
        await _db.SaveChangesAsync(cancellationToken);

        // The result is built from the entity's properties after saving, not from the parsed
        // locals.
        return MarginCostingInfo.Build(company.MarginCostingMethod, company.ProductionCostBasis);
    }
}
