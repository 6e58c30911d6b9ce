/*
 * Builds a company's recycle-bin view from its soft-deleted vouchers and ledgers, plus deleted
 * masters returned by MasterRecycleBin. Each query is no-tracking and, except the user lookup,
 * bypasses global query filters so deleted rows stay visible. Party ledger ids and deleting-user
 * ids are collected from the loaded rows and resolved to names with one batched query each. The
 * results are then joined in memory into DTOs, with null names or a placeholder type name where a
 * lookup misses.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.RecycleBin.Dtos;

namespace BranoRel.Application.Features.RecycleBin.Queries;

public class GetRecycleBinQueryHandler : IRequestHandler<GetRecycleBinQuery, RecycleBinDto>
{
    private readonly IApplicationDbContext _db;

    public GetRecycleBinQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<RecycleBinDto> Handle(GetRecycleBinQuery request, CancellationToken cancellationToken)
    {
        // Voucher types are loaded with filters off and keyed by Id, so vouchers whose type is
        // itself filtered out can still show a name.
        var voucherTypes = await _db.VoucherTypes
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(vt => vt.CompanyId == request.CompanyId)
            .Select(vt => new { vt.Id, vt.Name, vt.Category })
            .ToDictionaryAsync(vt => vt.Id, cancellationToken);

        // Newest deletions come first; the ledger list below uses the same order.
        var deletedVouchers = await _db.Vouchers
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Where(v => v.CompanyId == request.CompanyId && v.IsDeleted)
            .OrderByDescending(v => v.DeletedAtUtc)
            .Select(v => new
            {
                v.Id, v.VoucherTypeId, v.VoucherNumber, v.VoucherDate, v.PartyLedgerId,
                v.Status, v.Irn, v.DeletedAtUtc, v.DeletedByUserId,
            })
            .ToListAsync(cancellationToken);

        var partyLedgerIds = deletedVouchers
            .Where(v => v.PartyLedgerId.HasValue)
            .Select(v => v.PartyLedgerId!.Value)
            .Distinct()
            .ToList();

        // The Ledgers query is skipped when no voucher has a party. It ignores filters, so a
        // deleted party ledger still resolves to a name.
        var partyLedgerNames = partyLedgerIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.Ledgers
                .AsNoTracking()
                .IgnoreQueryFilters()
                .Where(l => partyLedgerIds.Contains(l.Id))
                .ToDictionaryAsync(l => l.Id, l => l.Name, cancellationToken);

        var deletedLedgers = await _db.Ledgers
            .AsNoTracking()
            .IgnoreQueryFilters()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == request.CompanyId && l.IsDeleted)
            .OrderByDescending(l => l.DeletedAtUtc)
            .Select(l => new
            {
                l.Id, l.Name, l.AccountGroupId,
                GroupName = l.AccountGroup != null ? l.AccountGroup.Name : null,
                l.OpeningBalance, l.OpeningBalanceType, l.DeletedAtUtc, l.DeletedByUserId,
            })
            .ToListAsync(cancellationToken);

        // Ids from both lists are merged and deduplicated, so one Users query serves vouchers and
        // ledgers alike.
        var deletedByUserIds = deletedVouchers
            .Where(v => v.DeletedByUserId.HasValue).Select(v => v.DeletedByUserId!.Value)
            .Concat(deletedLedgers.Where(l => l.DeletedByUserId.HasValue)
                .Select(l => l.DeletedByUserId!.Value))
            .Distinct()
            .ToList();

        // Unlike the other queries, this one keeps global query filters, so a user excluded by
        // them leaves the deleted-by name null.
        var userNames = deletedByUserIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.Users
                .AsNoTracking()
                .Where(u => deletedByUserIds.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, u => u.FullName, cancellationToken);

        var vouchers = deletedVouchers.Select(v =>
        {
            // On a miss, type stays null and the DTO gets "(unknown voucher type)" with category
            // 0.
            voucherTypes.TryGetValue(v.VoucherTypeId, out var type);
            var partyName = v.PartyLedgerId.HasValue &&
                            partyLedgerNames.TryGetValue(v.PartyLedgerId.Value, out var pn) ? pn : null;
            var deletedBy = v.DeletedByUserId.HasValue &&
                            userNames.TryGetValue(v.DeletedByUserId.Value, out var un) ? un : null;
            // HasIrn-style flag is true only when Irn has non-whitespace text; a null DeletedAtUtc
            // becomes the default value of its type.
            return new RecycleBinVoucherDto(
                v.Id, v.VoucherTypeId,
                type?.Name ?? "(unknown voucher type)",
                type?.Category ?? 0,
                v.VoucherNumber, v.VoucherDate, v.PartyLedgerId, partyName,
                v.Status, !string.IsNullOrWhiteSpace(v.Irn),
                v.DeletedAtUtc ?? default, deletedBy);
        }).ToList();

        var ledgers = deletedLedgers.Select(l =>
        {
            var deletedBy = l.DeletedByUserId.HasValue &&
                            userNames.TryGetValue(l.DeletedByUserId.Value, out var un) ? un : null;
            return new RecycleBinLedgerDto(
                l.Id, l.Name, l.AccountGroupId, l.GroupName,
                l.OpeningBalance, l.OpeningBalanceType,
                l.DeletedAtUtc ?? default, deletedBy);
        }).ToList();

        // Deleted masters come from a separate helper that shares this context and company id.
        var masters = await MasterRecycleBin.DeletedAsync(_db, request.CompanyId, cancellationToken);

        return new RecycleBinDto(vouchers, ledgers, masters);
    }
}
