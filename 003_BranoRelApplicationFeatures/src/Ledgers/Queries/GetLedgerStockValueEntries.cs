/*
 * Lists the dated stock value entries recorded for one ledger of a company, newest first. The
 * validator rejects empty ids. The handler filters by ledger and company together and projects
 * rows into DTOs inside the database query.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Ledgers.Dtos;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Ledgers.Queries;

public record GetLedgerStockValueEntriesQuery(Guid CompanyId, Guid LedgerId)
    : IRequest<List<LedgerStockValueEntryDto>>, ICompanyScopedRequest;

public class GetLedgerStockValueEntriesQueryValidator : AbstractValidator<GetLedgerStockValueEntriesQuery>
{
    public GetLedgerStockValueEntriesQueryValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.LedgerId).NotEmpty();
    }
}

public class GetLedgerStockValueEntriesQueryHandler : IRequestHandler<GetLedgerStockValueEntriesQuery, List<LedgerStockValueEntryDto>>
{
    private readonly IApplicationDbContext _db;

    public GetLedgerStockValueEntriesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<List<LedgerStockValueEntryDto>> Handle(GetLedgerStockValueEntriesQuery request, CancellationToken cancellationToken)
    {
        // An unknown ledger, or one from another company, yields an empty list rather than an
        // error.
        return await _db.LedgerStockValueEntries
            .AsNoTracking()
            .Where(e => e.LedgerId == request.LedgerId && e.CompanyId == request.CompanyId)
            .OrderByDescending(e => e.AsOfDate)
            .Select(e => new LedgerStockValueEntryDto(
                e.Id, e.CompanyId, e.LedgerId, e.AsOfDate, e.Value, e.Narration))
            .ToListAsync(cancellationToken);
    }
}
