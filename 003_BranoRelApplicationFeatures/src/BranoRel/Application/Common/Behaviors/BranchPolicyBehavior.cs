using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using BranoRel.Application.Features.BranchSync.Policy;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Common.Behaviors;

/// <summary>
/// Applies the branch rules (HQ publishes, the branch aligns). This behaviour runs in
/// the pipeline for every command and query, so every entry path goes through the same
/// checks.
/// Checks run in handling order:
/// 1. USER ADMINISTRATION: when this branch takes its users from HQ, every
///    user-administration request is blocked.
/// 2. OWN LOGIN: a mirrored (HQ-created) local login cannot change itself; only HQ can.
/// 3. MASTER-DATA POLICY RULES: for a company-scoped request that the rules check, the
///    policy of the company's active sync identity decides. No active sync identity for
///    the company → allowed. A violation → blocked, unless the policy allows branch
///    customers and the request targets a ledger under Sundry Debtors.
/// </summary>
public class BranchPolicyBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    private readonly IApplicationDbContext _db;
    private readonly IDateTimeProvider _clock;
    private readonly ICurrentUserService _user;

    public BranchPolicyBehavior(IApplicationDbContext db, IDateTimeProvider clock, ICurrentUserService user)
    {
        _db = db; _clock = clock; _user = user;
    }

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        // 1. User administration is blocked when this branch takes its users from HQ.
        if (BranchPolicyRules.IsUserAdministration(request)
            && await BranchPolicyStore.UsersFromHqAsync(_db, cancellationToken))
            throw new ForbiddenException(
                "Users, passwords and roles of this branch are managed by HQ (HQ › Users › "
                + "Branch logins). Ask HQ to add or change a user - it arrives here within a minute.");

        // 2. Own login: a mirrored (HQ-created) login cannot change itself.
        if (BranchPolicyRules.IsOwnLoginChange(request)
            && _user.UserId is { } me
            && await _db.HqManagedUsers.AsNoTracking().AnyAsync(m => m.LocalUserId == me, cancellationToken))
            throw new ForbiddenException(
                "Your login is managed by HQ. Ask HQ to change your name or reset your "
                + "password - the change arrives here within a minute.");

        // An empty CompanyId skips the master-data rules entirely. Checks 1 and 2 above still run
        // for such requests.
        if (request is ICompanyScopedRequest scoped && scoped.CompanyId != Guid.Empty
            && BranchPolicyRules.IsChecked(request))
        {
            // The policy of the company's active sync identity. No active identity →
            // no restrictions.
            var raw = await _db.BranchSyncIdentities.AsNoTracking()
                .Where(i => i.CompanyId == scoped.CompanyId && i.IsActive)
                .Select(i => new { i.PolicyJson })
                .FirstOrDefaultAsync(cancellationToken);

            // FirstOrDefault takes a single active identity. If several are active, which one
            // decides is left to the database order.
            if (raw is not null)
            {
                var policy = BranchPolicy.FromJson(raw.PolicyJson);
                var violation = BranchPolicyRules.Violation(request, policy, _clock.Today);
                if (violation is not null)
                {
                    // The policy may still allow the change for branch customer ledgers.
                    var allowed = policy.AllowBranchCustomers
                        && await IsBranchCustomerAsync(request, scoped.CompanyId, cancellationToken);
                    if (!allowed)
                        throw new ForbiddenException(violation);
                }
            }
        }

        // The request reaches its handler only after all three checks have passed.
        return await next();
    }

    /// <summary>
    /// True when the command targets a ledger under a Sundry Debtors (customer) account
    /// group. Both the requested group and the ledger's stored group must qualify.
    /// </summary>
    private async Task<bool> IsBranchCustomerAsync(TRequest request, Guid companyId, CancellationToken ct)
    {
        Guid? accountGroupId = null, ledgerId = null;
        switch (request)
        {
            case Application.Features.Ledgers.Commands.CreateLedgerCommand createLedger:
                accountGroupId = createLedger.AccountGroupId;
                break;
            case Application.Features.Ledgers.Commands.UpdateLedgerCommand updateLedger:
                accountGroupId = updateLedger.AccountGroupId;
                ledgerId = updateLedger.LedgerId;
                break;
            case Application.Features.Ledgers.Commands.DeleteLedgerCommand deleteLedger:
                ledgerId = deleteLedger.LedgerId;
                break;
            // Only the three ledger commands can qualify. Any other request that violates the
            // policy stays blocked.
            default:
                return false;
        }

        // All of the company's groups are loaded in one query, so the walk below needs no further
        // database round trips.
        var groups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId)
            .Select(g => new { g.Id, g.Name, g.ParentGroupId })
            .ToDictionaryAsync(g => g.Id, ct);

        // Walks up the parent chain; the 32-step cap stops a cyclic chain.
        bool BelowDebtorsOrCreditors(Guid? id)
        {
            var visited = 0;
            // A null id ends the walk as not qualifying. After 32 steps the walk stops and also
            // returns false, so a chain deeper than 32 groups is treated the same as a cycle.
            while (id is { } current && visited < 32)
            {
                // A parent id that is not in this company's groups ends the walk as not
                // qualifying.
                if (!groups.TryGetValue(current, out var group))
                    return false;
                // The match ignores case and surrounding spaces, so " sundry debtors " counts too.
                // Any ancestor with this name qualifies, however deep the nesting.
                if (string.Equals(group.Name.Trim(), "Sundry Debtors", StringComparison.OrdinalIgnoreCase))
                    return true;
                visited++;
                id = group.ParentGroupId;
            }

            return false;
        }

        // Moving a customer ledger out of Sundry Debtors stays blocked.
        if (accountGroupId.HasValue && !BelowDebtorsOrCreditors(accountGroupId))
            return false;
        // For an update, both the requested group and the stored group must qualify, so a ledger
        // cannot be moved into Sundry Debtors from another group either.
        if (ledgerId is { } lid)
        {
            var groupId = await _db.Ledgers.AsNoTracking()
                .Where(l => l.Id == lid && l.CompanyId == companyId)
                .Select(l => (Guid?)l.AccountGroupId)
                .FirstOrDefaultAsync(ct);
            // A ledger that is missing, belongs to another company or has no group yields null
            // here and is refused, so deleting or updating an unknown ledger never passes as a
            // customer ledger.
            if (!groupId.HasValue || !BelowDebtorsOrCreditors(groupId))
                return false;
        }

        return true;
    }
}
