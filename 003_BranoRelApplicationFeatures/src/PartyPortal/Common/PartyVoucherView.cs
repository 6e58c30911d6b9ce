using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.PartyPortal.Common;

/// <summary>
/// A party must never see another party's identity inside the same voucher,
/// but still needs the full voucher for his own ledger.
///
/// Only a voucher that names another party is rewritten, and the decision
/// is made from the ledger's account group, not from any display name.
/// </summary>
public static class PartyVoucherView
{
    /// <summary>
    /// Returns the voucher unchanged when it names no other party, so callers must not assume a
    /// copy.
    /// </summary>
    public static async Task<VoucherDto> ForPartyAsync(
        IApplicationDbContext db, VoucherDto voucher,
        Guid ownLedgerId, Guid companyId, CancellationToken ct)
    {
        // The caller's own ledger is excluded up front, so his lines always survive even if his
        // group is a party group.
        var otherIds = voucher.Lines.Select(l => l.LedgerId).Distinct()
            .Where(id => id != ownLedgerId).ToList();
        if (otherIds.Count == 0) return voucher;

        // Party-ness is decided by the group a ledger belongs to, using
        // PartyTypeResolver.
        var groups = await db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == companyId).ToListAsync(ct);

        // Only ledgers found here are judged; a line whose ledger is missing from this query is
        // kept.
        var names = await db.Ledgers.AsNoTracking()
            .Where(l => otherIds.Contains(l.Id))
            .Select(l => new { l.Id, l.AccountGroupId })
            .ToListAsync(ct);

        // Non-party ledgers such as sales or tax stay visible so the voucher still reads as a
        // whole.
        var theirs = OtherPartyLedgers(
            names.Select(l => (l.Id, l.AccountGroupId)), groups);

        return theirs.Count == 0 ? voucher : Without(voucher, theirs);
    }

    /// <summary>
    /// Returns the ledgers whose account group marks them as a party.
    /// </summary>
    public static HashSet<Guid> OtherPartyLedgers(
        IEnumerable<(Guid Id, Guid AccountGroupId)> ledgers,
        IReadOnlyCollection<AccountGroup> groups)
        => ledgers.Where(l => PartyTypeResolver.IsParty(l.AccountGroupId, groups))
            .Select(l => l.Id).ToHashSet();

    /// <summary>
    /// The record is copied with a filtered line list; the input voucher is left untouched.
    /// </summary>
    public static VoucherDto Without(VoucherDto voucher, IReadOnlySet<Guid> hiddenLedgers)
        => voucher with
        {
            Lines = voucher.Lines.Where(l => !hiddenLedgers.Contains(l.LedgerId)).ToList()
        };
}
