/*
 * Declares a company-scoped webhook request that carries a raw body and a signature header, and a
 * handler that returns the company's "Online Payments Gateway" ledger as a DTO. If the ledger is
 * missing, the handler creates it under a bank group, making that group first if needed. A repeat
 * call finds the ledger it made before, so it never adds a second one.
 */
using System.Collections.Concurrent;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq.Expressions;

namespace BranoRel.Application.Features.Payments.Commands;

/// <summary>
/// The request holds the raw body and the signature header as plain strings, and its response is a
/// bool.
/// </summary>
public record ReceivePaymentWebhookCommand(
    Guid CompanyId,
    string RawBody,
    string SignatureHeader
) : IRequest<bool>, ICompanyScopedRequest;

/// <summary>
/// Ensures the "Online Payments Gateway" ledger exists under the Bank Accounts group.
/// Returns the ledger — creates it if missing.
/// </summary>
public class EnsureOnlinePaymentsGatewayLedgerCommandHandler : IRequestHandler<EnsureOnlinePaymentsGatewayLedgerCommand, Application.Features.Ledgers.Dtos.LedgerDto>
{
    public const string OnlinePaymentsGatewayLedgerName = "Online Payments Gateway";
    private const string BankAccountsGroupName = "Bank Accounts";

    private readonly IApplicationDbContext _db;
    private readonly Common.Mappings.ILedgerMapper _mapper;

    public EnsureOnlinePaymentsGatewayLedgerCommandHandler(IApplicationDbContext db, Common.Mappings.ILedgerMapper mapper)
    {
        _db = db;
        _mapper = mapper;
    }

    public async Task<Application.Features.Ledgers.Dtos.LedgerDto> Handle(
        EnsureOnlinePaymentsGatewayLedgerCommand request,
        CancellationToken cancellationToken)
    {
        // Both sides are lowercased, so names like "online payments gateway" match too. Only the
        // Id and group Id are read here; the full entity is loaded later.
        var existing = await _db.Ledgers
            .Where(l => l.CompanyId == request.CompanyId && l.Name.ToLower() == OnlinePaymentsGatewayLedgerName.ToLower())
            .Select(l => new { l.Id, l.AccountGroupId })
            .FirstOrDefaultAsync(cancellationToken);

        if (existing != null)
        {
            var groupName = await _db.AccountGroups
                .Where(g => g.Id == existing.AccountGroupId)
                .Select(g => g.Name)
                .FirstOrDefaultAsync(cancellationToken);

            // If the ledger's group row can't be found, the DTO still reports "Bank Accounts" as
            // the group name.
            groupName ??= BankAccountsGroupName;

            var ledger = await _db.Ledgers.FirstAsync(l => l.Id == existing.Id, cancellationToken);
            return _mapper.ToDto(ledger, groupName);
        }

        // The OrderBy puts an exact "Bank Accounts" match (sort key 0) ahead of other Assets
        // groups whose name contains "bank" in any case (key 1). Given "HDFC Bank" and "Bank
        // Accounts", the second one is chosen.
        var bankGroup = await _db.AccountGroups
            .Where(g => g.CompanyId == request.CompanyId && (
                g.Name == BankAccountsGroupName ||
                (g.Nature == GroupNature.Assets && g.Name.ToLower().Contains("bank"))))
            .OrderBy(g => g.Name == BankAccountsGroupName ? 0 : 1)
            .FirstOrDefaultAsync(cancellationToken);

        if (bankGroup == null)
        {
            bankGroup = new AccountGroup(
                request.CompanyId,
                BankAccountsGroupName,
                GroupNature.Assets,
                BalanceType.Debit,
                null,
                true,
                false);
            _db.AccountGroups.Add(bankGroup);
            // The group is saved on its own first, so it stays saved even if the later ledger save
            // fails.
            await _db.SaveChangesAsync(cancellationToken);
        }

        // The new ledger starts at a zero opening balance with a debit balance type.
        var newLedger = new Ledger(request.CompanyId, OnlinePaymentsGatewayLedgerName, bankGroup.Id, 0m, BalanceType.Debit);
        _db.Ledgers.Add(newLedger);
        await _db.SaveChangesAsync(cancellationToken);

        return _mapper.ToDto(newLedger, bankGroup.Name);
    }
}
