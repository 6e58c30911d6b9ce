/*
 * Returns the company's production-damage ledger as a DTO, creating it when none exists. The
 * handler first searches the company's ledgers by name. If that finds nothing, it picks or creates
 * an expense group and then adds the new ledger under it. The validator only requires a non-empty
 * company id.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Ledgers.Commands;

/// <summary>
/// Auto-provisions the <c>Production Damage</c> ledger for a company.
///
/// The handler is idempotent: if a ledger whose name matches
/// (case-insensitive, or contains "damage") already exists for the
/// company, it is returned as-is; otherwise a new ledger is created under a
/// "Direct Expenses" group, which is itself reused or created if missing.
/// </summary>
public record EnsureProductionDamageLedgerCommand(Guid CompanyId) : IRequest<LedgerDto>, ICompanyScopedRequest;

public class EnsureProductionDamageLedgerCommandValidator : AbstractValidator<EnsureProductionDamageLedgerCommand>
{
    public EnsureProductionDamageLedgerCommandValidator()
    {
        // NotEmpty rejects Guid.Empty, so a default company id fails validation.
        RuleFor(x => x.CompanyId).NotEmpty();
    }
}

public class EnsureProductionDamageLedgerCommandHandler : IRequestHandler<EnsureProductionDamageLedgerCommand, LedgerDto>
{
    /// <summary>
    /// Public so other code can use the exact name the handler assigns to the ledgers it creates.
    /// </summary>
    public const string ProductionDamageLedgerName = "Production Damage";

    private const string DirectExpensesGroupName = "Direct Expenses";

    private readonly IApplicationDbContext _db;
    private readonly ILedgerMapper _mapper;

    public EnsureProductionDamageLedgerCommandHandler(IApplicationDbContext db, ILedgerMapper mapper)
    {
        _db = db;
        _mapper = mapper;
    }

    public async Task<LedgerDto> Handle(EnsureProductionDamageLedgerCommand request, CancellationToken cancellationToken)
    {
        // The "damage" substring test also covers the exact-name test, so any company ledger whose
        // name contains "damage" (e.g. "Stock Damage") is returned. No ordering is applied, so
        // when several match, which one comes back is not fixed.
        var existing = await _db.Ledgers
            .Where(l => l.CompanyId == request.CompanyId
                     && (l.Name.ToLower() == ProductionDamageLedgerName.ToLower() || l.Name.ToLower().Contains("damage")))
            .Select(l => new { l.Id, l.AccountGroupId })
            .FirstOrDefaultAsync(cancellationToken);

        if (existing is not null)
        {
            // If the ledger's group row is not found, the DTO still reports "Direct Expenses" as
            // the group name.
            var existingGroupName = await _db.AccountGroups
                .Where(g => g.Id == existing.AccountGroupId)
                .Select(g => g.Name)
                .FirstOrDefaultAsync(cancellationToken)
                ?? DirectExpensesGroupName;

            // The full entity is loaded here because the first query projected only Id and
            // AccountGroupId.
            var ledger = await _db.Ledgers.FirstAsync(l => l.Id == existing.Id, cancellationToken);
            return _mapper.ToDto(ledger, existingGroupName);
        }

        // Three kinds of company group qualify: the exact name, a lowercase "direct expense", or
        // any expense-nature group that affects gross profit. The OrderBy ranks the exact name
        // first; the other matches share rank 1 in no fixed order.
        var group = await _db.AccountGroups
            .Where(g => g.CompanyId == request.CompanyId
                     && (g.Name == DirectExpensesGroupName
                      || g.Name.ToLower() == "direct expense"
                      || ((int)g.Nature == (int)GroupNature.Expense && g.AffectsGrossProfit)))
            .OrderBy(g => g.Name == DirectExpensesGroupName ? 0 : 1)
            .FirstOrDefaultAsync(cancellationToken);

        if (group is null)
        {
            group = new AccountGroup(
                request.CompanyId,
                DirectExpensesGroupName,
                GroupNature.Expense,
                BalanceType.Debit,
                parentGroupId: null,
                affectsGrossProfit: true,
                isSystemDefined: true);
            _db.AccountGroups.Add(group);
            // The group is saved in its own call before the ledger is built from group.Id, so a
            // run that creates both performs two saves.
            await _db.SaveChangesAsync(cancellationToken);
        }

        // New ledgers start with a zero debit opening balance.
        var ledgerEntity = new Ledger(
            request.CompanyId,
            ProductionDamageLedgerName,
            group.Id,
            openingBalance: 0m,
            openingType: BalanceType.Debit);

        _db.Ledgers.Add(ledgerEntity);
        await _db.SaveChangesAsync(cancellationToken);

        // group.Name is the matched group's own name, e.g. "direct expense", not necessarily the
        // constant.
        return _mapper.ToDto(ledgerEntity, group.Name);
    }
}
