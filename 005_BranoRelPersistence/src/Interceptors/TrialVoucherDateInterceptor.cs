/*
 * Blocks a save in trial mode when any added or modified voucher carries a disallowed date: the
 * sync and async save hooks both run the same check before handing off to the base interceptor, so
 * the thrown exception stops the save before anything is written.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace BranoRel.Persistence.Interceptors;

/// <summary>
/// Trial-mode enforcement of the "vouchers on the 1st/2nd only" rule at save time.
/// Any Added/Modified Voucher whose VoucherDate isn't allowed is rejected with a
/// validation error. Inert on a real licence (<see cref="ILicenseGuard.IsTrial"/> false).
/// </summary>
public sealed class TrialVoucherDateInterceptor : SaveChangesInterceptor
{
    private readonly ILicenseGuard? _guard;

    /// <summary>
    /// The guard is optional; with none supplied, the check is skipped, just as on a full licence.
    /// </summary>
    public TrialVoucherDateInterceptor(ILicenseGuard? guard = null)
    {
        _guard = guard;
    }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Check(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Check(eventData.Context);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private void Check(DbContext? context)
    {
        if (context is null || _guard is not { IsTrial: true })
        {
            return;
        }

        // Deleted and unchanged vouchers are not checked, and duplicate dates collapse and sort so
        // the message quotes the earliest bad date; for example, the 15th and the 3rd of one month
        // give the 3rd.
        var badDates = context.ChangeTracker.Entries<Voucher>()
            .Where(e => e.State is EntityState.Added or EntityState.Modified)
            .Select(e => e.Entity.VoucherDate)
            .Where(d => !TrialVoucherDates.IsAllowed(d))
            .Distinct()
            .OrderBy(d => d)
            .ToList();

        if (badDates.Count == 0)
        {
            return;
        }

        var errors = new Dictionary<string, string[]>()
        {
            ["VoucherDate"] = new[]
            {
                $"This is the trial version: vouchers can be dated only on the 1st or 2nd of a month. Activate your licence (Help > License) to enter vouchers on any date. (date given: {badDates[0]:dd-MMM-yyyy})"
            }
        };
        // Thrown from the saving hook, this aborts SaveChanges with the error keyed under
        // VoucherDate.
        throw new ValidationAppException(errors);
    }
}
