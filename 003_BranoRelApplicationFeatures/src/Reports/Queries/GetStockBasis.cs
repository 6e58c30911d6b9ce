using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// Reports whether the company uses the stock ledger for financial reporting — the raw stored
/// <c>Company.UseStockLedgerForFinancials</c> value, plus the value that is actually in force
/// right now once the <c>Auto</c> mode resolves against the company's current state.
/// Company-scoped, read-only.
/// </summary>
public record GetStockBasisQuery(Guid CompanyId) : IRequest<StockBasisDto>, ICompanyScopedRequest;

public class GetStockBasisQueryHandler : IRequestHandler<GetStockBasisQuery, StockBasisDto>
{
    private readonly IApplicationDbContext _db;

    public GetStockBasisQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<StockBasisDto> Handle(GetStockBasisQuery request, CancellationToken cancellationToken)
    {
        // A single tiny read — existence check and the flag in one round trip.
        var company = await _db.Companies
            .AsNoTracking()
            .Where(c => c.Id == request.CompanyId)
            .Select(c => new { c.UseStockLedgerForFinancials })
            .FirstOrDefaultAsync(cancellationToken);

        // A missing company is reported as not found rather than letting the resolver run against
        // an unknown id.
        if (company is null)
        {
            throw new NotFoundException(nameof(Company), request.CompanyId);
        }

        // This is a second query, separate from the flag read above.
        var basis = await StockBasisResolver.ResolveAsync(_db, request.CompanyId, cancellationToken);

        // The stored setting is returned alongside the resolved one, so callers can tell an
        // explicit choice apart from Auto. The in-force value comes from the resolver, not from
        // the stored flag.
        return new StockBasisDto(company.UseStockLedgerForFinancials, basis.UseLedger, basis.IsAuto);
    }
}
