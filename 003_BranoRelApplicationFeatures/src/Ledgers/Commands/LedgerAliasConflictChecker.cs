/*
 * Checks proposed aliases against the other ledgers of one company. It loads only their names and
 * aliases, untracked, and compares case-insensitively. It throws ConflictException at the first
 * clash.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Ledgers.Commands
{
    /// <summary>
    /// Rejects an alias that is already used as another ledger's Name or as another ledger's alias.
    /// </summary>
    public static class LedgerAliasConflictChecker
    {
        /// <summary>
        /// Pass the id of the ledger being edited as excludeLedgerId so that its own name and
        /// aliases do not count as conflicts; pass null when creating a ledger.
        /// </summary>
        public static async Task EnsureNoConflictAsync(
            IApplicationDbContext db, Guid companyId, Guid? excludeLedgerId,
            IReadOnlyList<string> aliases, CancellationToken cancellationToken)
        {
            // An empty alias list returns at once, without querying the database.
            if (aliases.Count == 0) return;

            var existing = await db.Ledgers.AsNoTracking()
                .Where(l => l.CompanyId == companyId && (!excludeLedgerId.HasValue || l.Id != excludeLedgerId.Value))
                .Select(l => new { l.Name, l.Alias })
                .ToListAsync(cancellationToken);

            // OrdinalIgnoreCase makes "Cash" and "cash" clash, and duplicate names collapse into
            // one set entry.
            var names = new HashSet<string>(existing.Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
            var existingAliases = new HashSet<string>(
                existing.SelectMany(l => BranoRel.Application.Features.Ledgers.Dtos.LedgerAliasHelper.Parse(l.Alias)),
                StringComparer.OrdinalIgnoreCase);

            // Each alias is checked against names before aliases, so an alias matching both gets
            // the name message. Duplicates within the request itself are not checked here.
            foreach (var alias in aliases)
            {
                if (names.Contains(alias))
                    throw new ConflictException($"Alias '{alias}' cannot be used - another ledger is already named '{alias}'.");
                if (existingAliases.Contains(alias))
                    throw new ConflictException($"Alias '{alias}' is already used by another ledger.");
            }
        }
    }
}
