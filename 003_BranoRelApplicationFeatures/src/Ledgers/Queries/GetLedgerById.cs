/*
 * Loads one ledger of a company, with its account group, and maps it to a LedgerDto. When the
 * ledger is absent, it throws NotFoundException.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Ledgers.Queries;

public record GetLedgerByIdQuery(Guid CompanyId, Guid LedgerId) : IRequest<LedgerDto>, ICompanyScopedRequest;

public class GetLedgerByIdQueryHandler : IRequestHandler<GetLedgerByIdQuery, LedgerDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ILedgerMapper _mapper;

    public GetLedgerByIdQueryHandler(IApplicationDbContext db, ILedgerMapper mapper)
    {
        _db = db;
        _mapper = mapper;
    }

    public async Task<LedgerDto> Handle(GetLedgerByIdQuery request, CancellationToken cancellationToken)
    {
        // Both ids must match, so a ledger owned by another company is reported as not found.
        // AsNoTracking suits this read-only lookup.
        var ledger = await _db.Ledgers
            .AsNoTracking()
            .Include(l => l.AccountGroup)
            .FirstOrDefaultAsync(
                l => l.Id == request.LedgerId && l.CompanyId == request.CompanyId,
                cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.Ledger), request.LedgerId);

        // The group name is passed on its own and is null when the ledger has no account group.
        return _mapper.ToDto(ledger, ledger.AccountGroup?.Name);
    }
}
