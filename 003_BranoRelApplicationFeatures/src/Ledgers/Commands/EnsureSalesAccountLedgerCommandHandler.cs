/*
 * Finds the company's sales ledger, or creates it, and returns it as a DTO together with the name
 * of its account group. It first looks for an existing ledger. If none is found, it picks a
 * qualifying account group, creating one if none exists, and then adds a new "Sales Account"
 * ledger under that group. Every query is filtered by the request's company id, so ledgers and
 * groups from other companies are never matched.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Ledgers.Commands;

public class EnsureSalesAccountLedgerCommandHandler : IRequestHandler<EnsureSalesAccountLedgerCommand, LedgerDto>
{
    public const string SalesAccountLedgerName = "Sales Account";
    // Preferred account group for the sales ledger. It wins over other
    // income groups that affect gross profit when several candidates exist.
    private const string SalesAccountsGroupName = "Sales Accounts";

    private readonly IApplicationDbContext _db;
    private readonly ILedgerMapper _mapper;

    public EnsureSalesAccountLedgerCommandHandler(IApplicationDbContext db, ILedgerMapper mapper)
    {
        _db = db;
        _mapper = mapper;
    }

    public async Task<LedgerDto> Handle(EnsureSalesAccountLedgerCommand request, CancellationToken cancellationToken)
    {
        // Names are compared in lower case on both sides, so "SALES" and "Sale" both match. No
        // ordering is applied, so if several ledgers match, which one is returned is not fixed.
        var existing = await _db.Ledgers
            .Where(l => l.CompanyId == request.CompanyId
                     && (l.Name.ToLower() == SalesAccountLedgerName.ToLower() || l.Name.ToLower() == "sales" || l.Name.ToLower() == "sale"))
            .Select(l => new { l.Id, l.AccountGroupId })
            .FirstOrDefaultAsync(cancellationToken);

        if (existing is not null)
        {
            // Report the group the existing ledger actually sits in, falling
            // back to the default group name when it cannot be resolved.
            var existingGroupName = await _db.AccountGroups
                .Where(g => g.Id == existing.AccountGroupId)
                .Select(g => g.Name)
                .FirstOrDefaultAsync(cancellationToken) ?? SalesAccountsGroupName;

            // The earlier query projected only the id and group id, so the full entity is loaded
            // here for the mapper.
            var existingLedger = await _db.Ledgers.FirstAsync(l => l.Id == existing.Id, cancellationToken);
            return _mapper.ToDto(existingLedger, existingGroupName);
        }

        // Several groups may qualify (sales-named groups or income groups that
        // affect gross profit); prefer the one named exactly "Sales Accounts".
        var group = await _db.AccountGroups
            .Where(g => g.CompanyId == request.CompanyId
                     && (g.Name == SalesAccountsGroupName
                         || g.Name.ToLower() == "sales account"
                         || g.Name.ToLower() == "sales"
                         || g.Name.ToLower() == "sale"
                         || (g.Nature == GroupNature.Income && g.AffectsGrossProfit)))
            .OrderBy(g => g.Name == SalesAccountsGroupName ? 0 : 1)
            .FirstOrDefaultAsync(cancellationToken);

        // A new group is created only when no group of this company matches any name or the income
        // and gross-profit test.
        if (group is null)
        {
            group = new AccountGroup(
                request.CompanyId,
                SalesAccountsGroupName,
                GroupNature.Income,
                BalanceType.Credit,
                null,
                isSystemDefined: false,
                affectsGrossProfit: true);
            _db.AccountGroups.Add(group);
            // The group is saved on its own here, before the ledger that points at it through
            // group.Id is added.
            await _db.SaveChangesAsync(cancellationToken);
        }

        // The new ledger is built with a zero amount and a credit balance type, matching the
        // group's credit balance.
        var created = new Ledger(
            request.CompanyId,
            SalesAccountLedgerName,
            group.Id,
            0m,
            BalanceType.Credit);
        _db.Ledgers.Add(created);
        await _db.SaveChangesAsync(cancellationToken);

        // This is the chosen group's real name, which may be another qualifying income group
        // rather than "Sales Accounts".
        return _mapper.ToDto(created, group.Name);
    }
}
