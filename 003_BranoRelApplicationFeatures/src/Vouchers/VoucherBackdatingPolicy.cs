/*
 * Rejects a voucher date earlier than the earliest date the user's roles allow, throwing a
 * ValidationAppException keyed on "VoucherDate".
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Vouchers;

public static class VoucherBackdatingPolicy
{
    public static async Task EnsureVoucherDateAllowedAsync(
        IApplicationDbContext db,
        Guid? userId,
        DateOnly voucherDate,
        CancellationToken cancellationToken)
    {
        // With no user, or a user with no roles, the check is skipped and any date passes.
        if (userId is null)
            return;

        var roleIds = await db.UserRoles
            .Where(ur => ur.UserId == userId.Value)
            .Select(ur => ur.RoleId)
            .ToListAsync(cancellationToken);

        if (roleIds.Count == 0)
            return;

        // Every role is loaded into a lookup by Id and handed to the resolver with the user's role
        // ids. A null result means no limit applies.
        var roleLookup = await db.Roles.ToDictionaryAsync(r => r.Id, cancellationToken);

        var today = BusinessClock.Today;
        var earliest = Features.Roles.Common.RoleInheritanceResolver.ResolveEarliestAllowedDateAcrossRoles(
            roleIds, roleLookup, today);

        // The comparison is strict, so a date equal to the earliest allowed one is accepted.
        if (earliest is not null && voucherDate < earliest.Value)
        {
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["VoucherDate"] = [
                    $"Your role does not allow saving a voucher dated before {earliest.Value:dd-MMM-yyyy}. Contact an administrator if this date is correct."
                ]
            });
        }
    }
}
