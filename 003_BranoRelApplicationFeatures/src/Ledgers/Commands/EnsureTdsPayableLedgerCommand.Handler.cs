/*
 * Finds a company's ledger by name and returns it as a DTO, or creates it with a zero credit
 * opening balance under that company's Duties & Taxes group. The TDS handler calls the static
 * helper with its fixed name, and the TCS handler reuses the same helper.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Ledgers.Commands;

public class EnsureTdsPayableLedgerCommandHandler(IApplicationDbContext db, ILedgerMapper mapper)
    : IRequestHandler<EnsureTdsPayableLedgerCommand, LedgerDto>
{
    public const string LedgerName = "TDS Payable";

    private readonly IApplicationDbContext _db = db;
    private readonly ILedgerMapper _mapper = mapper;

    public async Task<LedgerDto> Handle(EnsureTdsPayableLedgerCommand request, CancellationToken cancellationToken) =>
        await EnsureDutiesAndTaxesLedgerAsync(_db, _mapper, request.CompanyId, LedgerName, cancellationToken);

    internal static async Task<LedgerDto> EnsureDutiesAndTaxesLedgerAsync(
        IApplicationDbContext db, ILedgerMapper mapper, Guid companyId, string ledgerName, CancellationToken ct)
    {
        // Both sides are lowercased, so a stored "tds payable" matches "TDS Payable". Only the Id
        // and group id are fetched for the existence check.
        var existing = await db.Ledgers
            .Where(l => l.CompanyId == companyId
                     && l.Name.ToLower() == ledgerName.ToLower())
            .Select(l => new { l.Id, l.AccountGroupId })
            .FirstOrDefaultAsync(ct);

        if (existing != null)
        {
            // FirstAsync throws here if the ledger's group row is absent, instead of mapping with
            // no group name.
            var groupNameEx = await db.AccountGroups
                .Where(g => g.Id == existing.AccountGroupId)
                .Select(g => g.Name)
                .FirstAsync(ct);
            var existingLedger = await db.Ledgers.FirstAsync(l => l.Id == existing.Id, ct);
            return mapper.ToDto(existingLedger, groupNameEx);
        }

        // The group name is compared exactly, unlike the ledger name. If no such group exists,
        // NotFoundException is thrown before anything is added or saved.
        var group = await db.AccountGroups
            .Where(g => g.CompanyId == companyId && g.Name == "Duties & Taxes")
            .Select(g => new { g.Id, g.Name })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException(nameof(AccountGroup), "Duties & Taxes");

        var ledger = new Ledger(
            companyId:      companyId,
            name:           ledgerName,
            accountGroupId: group.Id,
            openingBalance: 0m,
            openingType:    BalanceType.Credit);

        db.Ledgers.Add(ledger);
        await db.SaveChangesAsync(ct);

        return mapper.ToDto(ledger, group.Name);
    }
}
