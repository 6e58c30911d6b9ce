/*
 * Sets a company's stock costing method from an API string and returns the current costing view.
 * The validator accepts only strings that StockCostingMethodInfo.TryParseApi can parse. The
 * handler repeats that parse to get the method and stores it on the tracked company. After saving,
 * it answers by sending GetStockCostingQuery, so the result is not an echo of the request.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Commands;

/// <summary>
/// Persists the company's stock costing method, which drives Stock-in-Hand valuation.
/// Accepts an explicit method or "auto" (clears the override so the automatic rule applies).
/// </summary>
public record SetStockCostingCommand(Guid CompanyId, string Method) : IRequest<StockCostingDto>, ICompanyScopedRequest;

public class SetStockCostingCommandValidator : AbstractValidator<SetStockCostingCommand>
{
    public SetStockCostingCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // Both out values are discarded here, because this rule only checks that the string
        // parses.
        RuleFor(x => x.Method).Must(m => StockCostingMethodInfo.TryParseApi(m, out _, out _))
            .WithMessage("Unknown stock costing method.");
    }
}

public class SetStockCostingCommandHandler(IApplicationDbContext db, IMediator mediator)
    : IRequestHandler<SetStockCostingCommand, StockCostingDto>
{
    public async Task<StockCostingDto> Handle(SetStockCostingCommand request, CancellationToken cancellationToken)
    {
        var company = await db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken)
                      ?? throw new NotFoundException(nameof(Company), request.CompanyId);

        // The bool result and the second out value are not used; only the parsed method is kept.
        StockCostingMethodInfo.TryParseApi(request.Method, out var method, out _);
        company.SetStockCostingMethod(method); // null => auto
        await db.SaveChangesAsync(cancellationToken);

        // The query runs after the save, so the returned method reflects what is stored.
        return await mediator.Send(new GetStockCostingQuery(request.CompanyId), cancellationToken);
    }
}
