/*
 * Returns the company's round-off ledger, creating it on the first request. It looks the ledger up
 * by name within the company. If one exists, it loads the group name and the full entity and maps
 * them to a DTO. If not, it finds the company's "Indirect Expenses" group, adds a zero-balance
 * debit ledger under it, saves, and maps the new entity.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Ledgers.Commands;

public class EnsureRoundOffLedgerCommandHandler
    : IRequestHandler<EnsureRoundOffLedgerCommand, LedgerDto>
{
    public const string RoundOffLedgerName = "Round Off";

    private readonly IApplicationDbContext _db;
    private readonly ILedgerMapper _mapper;

    public EnsureRoundOffLedgerCommandHandler(IApplicationDbContext db, ILedgerMapper mapper)
    {
        _db = db;
        _mapper = mapper;
    }

    public async Task<LedgerDto> Handle(EnsureRoundOffLedgerCommand request, CancellationToken cancellationToken)
    {
        // Both sides are lowercased, so a ledger named "ROUND OFF" or "round off" counts as
        // existing; only Id and AccountGroupId are fetched here.
        var existing = await _db.Ledgers
            .Where(l => l.CompanyId == request.CompanyId
                     && l.Name.ToLower() == RoundOffLedgerName.ToLower())
            .Select(l => new { l.Id, l.AccountGroupId })
            .FirstOrDefaultAsync(cancellationToken);

        if (existing is not null)
        {
            // FirstAsync throws if the ledger's group row is missing, rather than returning a null
            // name.
            var groupName = await _db.AccountGroups
                .Where(g => g.Id == existing.AccountGroupId)
                .Select(g => g.Name)
                .FirstAsync(cancellationToken);
            var e = await _db.Ledgers.FirstAsync(l => l.Id == existing.Id, cancellationToken);
            return _mapper.ToDto(e, groupName);
        }

        // If no group matches, NotFoundException is thrown before anything is added, so no ledger
        // is created.
        var group = await _db.AccountGroups
            .Where(g => g.CompanyId == request.CompanyId
                     && g.Name == "Indirect Expenses")
            .Select(g => new { g.Id, g.Name })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("AccountGroup", "Indirect Expenses");

        var entity = new Domain.Entities.Accounting.Ledger(
            request.CompanyId,
            RoundOffLedgerName,
            group.Id,
            0m,
            Domain.Enums.BalanceType.Debit);
        _db.Ledgers.Add(entity);
        // The ledger is persisted only here; the DTO is mapped from the in-memory entity and the
        // group name already fetched.
        await _db.SaveChangesAsync(cancellationToken);

        return _mapper.ToDto(entity, group.Name);
    }
}
