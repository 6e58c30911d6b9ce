using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers.Returns;

/// <summary>
/// The extra ledgers sales returns and exchanges post on top of the chosen party's own one:
/// holding ledgers that park credit notes until they are used.
/// </summary>
public static class CreditReferenceLedgers
{
    public const string SalesReturnCredits = "Sales Return Credit Notes";
    public const string ExchangeCredits = "Exchange Credit Notes";
    public const string ExchangePurchase = "Exchange Purchase";

    /// <summary>
    /// The holding ledger a return or exchange parks its note on. An exchange gets a ledger of
    /// its own; every other kind uses the sales returns' one.
    /// </summary>
    public static string HoldingLedgerName(CreditReferenceKind kind) =>
        kind == CreditReferenceKind.Exchange ? ExchangeCredits : SalesReturnCredits;

    /// <summary>
    /// Finds, or creates, a held-credit ledger. <paramref name="groupName"/> is the chart group
    /// it sits under; when no group has that name, the top-level group of
    /// <paramref name="nature"/> is used.
    /// </summary>
    public static async Task<Ledger> EnsureAsync(
        IApplicationDbContext db, Guid companyId, string name, string groupName,
        GroupNature nature, bool billWise, CancellationToken ct)
    {
        var ledger = await db.Ledgers.IgnoreQueryFilters()
            .FirstOrDefaultAsync(l => l.CompanyId == companyId && l.Name == name, ct);

        // Query filters are ignored so a soft-deleted row with this name is found; creating a
        // second ledger with the same name would clash with it.
        if (ledger is { IsDeleted: true })
            throw new ConflictException(
                $"The ledger \"{name}\" is in the recycle bin - restore it, then try again.");

        if (ledger is not null)
        {
            // Repair an upgraded database whose row predates this tracking, rather than leaving
            // it quietly unable to hold the very credits it was added for.
            if (billWise && !ledger.IsBillWiseTrackingEnabled)
                ledger.ConfigureBehaviour(true, ledger.IsCostCentresApplicable, ledger.IsInterestApplicable,
                    ledger.CreditLimit, ledger.CreditPeriodDays);

            // The caller saves; this method never calls SaveChanges.
            return ledger;
        }

        var groups = await db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId, g.Nature })
            .ToListAsync(ct);

        // A group named exactly as asked wins; otherwise the root group of the nature, and a
        // company with neither cannot get the ledger.
        var parent = groups.FirstOrDefault(g => string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase))
                     ?? groups.FirstOrDefault(g => g.Nature == nature && g.ParentGroupId is null)
                     ?? throw new NotFoundException("AccountGroup", groupName);

        // Opening balance is zero; liability holding ledgers keep a credit balance, anything else
        // a debit one.
        var fresh = new Ledger(companyId, name, parent.Id, 0m,
            nature == GroupNature.Liabilities ? BalanceType.Credit : BalanceType.Debit);
        fresh.ConfigureBehaviour(isBillWiseTrackingEnabled: billWise, isCostCentresApplicable: false,
            isInterestApplicable: false, creditLimit: null, creditPeriodDays: null);

        // Only tracked, not saved, so a second call before saving would not find it and would add
        // a duplicate.
        db.Ledgers.Add(fresh);
        return fresh;
    }

    /// <summary>
    /// The held-credit ledger for a return or exchange, under Current Liabilities with bill-wise
    /// tracking, so an upgraded database is repaired onto the bill tracking it now needs.
    /// </summary>
    public static Task<Ledger> EnsureHoldingAsync(IApplicationDbContext db, Guid companyId,
        CreditReferenceKind kind, CancellationToken ct) =>
        EnsureAsync(db, companyId, HoldingLedgerName(kind), "Current Liabilities",
            GroupNature.Liabilities, billWise: true, ct);
}
