/*
 * Returns a company's purchase ledger as a DTO, creating it if it is missing. A ledger whose name
 * matches Purchase Account, purchase or purchases in any case is returned with its group's name.
 * Otherwise a suitable account group is found or created first. A new debit ledger with a zero
 * opening balance is then saved under that group. Each creation is saved at once, so the group is
 * stored before the ledger that refers to it.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Ledgers.Commands;

public class EnsurePurchaseAccountLedgerCommandHandler
    : IRequestHandler<EnsurePurchaseAccountLedgerCommand, LedgerDto>
{
    public const string PurchaseAccountLedgerName = "Purchase Account";
    private const string PurchaseAccountsGroupName = "Purchase Accounts";
    private readonly IApplicationDbContext _db;
    private readonly ILedgerMapper _mapper;

    public EnsurePurchaseAccountLedgerCommandHandler(IApplicationDbContext db, ILedgerMapper mapper)
    {
        _db = db;
        _mapper = mapper;
    }

    public async Task<LedgerDto> Handle(EnsurePurchaseAccountLedgerCommand request, CancellationToken cancellationToken)
    {
        var existing = await _db.Ledgers
            .Where(l => l.CompanyId == request.CompanyId && (
                l.Name.ToLower() == PurchaseAccountLedgerName.ToLower()
                || l.Name.ToLower() == "purchase" || l.Name.ToLower() == "purchases"))
            .Select(l => new { l.Id, l.AccountGroupId })
            .FirstOrDefaultAsync(cancellationToken);

        if (existing != null)
        {
            // If the ledger's group row is not found, the default group name is used instead.
            var groupName = await _db.AccountGroups
                .Where(g => g.Id == existing.AccountGroupId)
                .Select(g => g.Name)
                .FirstOrDefaultAsync(cancellationToken)
                ?? PurchaseAccountsGroupName;
            // The earlier query loaded only Id and group Id, so the full entity is loaded here for
            // the mapper.
            var found = await _db.Ledgers.FirstAsync(l => l.Id == existing.Id, cancellationToken);
            return _mapper.ToDto(found, groupName);
        }

        // A group qualifies if it has one of the listed purchase names or is an expense group that
        // affects gross profit. An exact Purchase Accounts match is ordered first.
        var group = await _db.AccountGroups
            .Where(g => g.CompanyId == request.CompanyId && (
                g.Name == PurchaseAccountsGroupName
                || g.Name.ToLower() == "purchase account"
                || g.Name.ToLower() == "purchases" || g.Name.ToLower() == "purchase"
                || (g.Nature == GroupNature.Expenses && g.AffectsGrossProfit)))
            .OrderBy(g => g.Name == PurchaseAccountsGroupName ? 0 : 1)
            .FirstOrDefaultAsync(cancellationToken);

        if (group == null)
        {
            // With no matching group, a debit-balance expense group is created and saved before
            // the ledger below takes its Id.
            group = new AccountGroup(
                request.CompanyId,
                PurchaseAccountsGroupName,
                GroupNature.Expenses,
                BalanceType.Debit,
                null,
                true,
                true);
            _db.AccountGroups.Add(group);
            await _db.SaveChangesAsync(cancellationToken);
        }

        var ledger = new Ledger(
            request.CompanyId,
            PurchaseAccountLedgerName,
            group.Id,
            0m,
            BalanceType.Debit);
        _db.Ledgers.Add(ledger);
        await _db.SaveChangesAsync(cancellationToken);

        return _mapper.ToDto(ledger, group.Name);
    }
}
