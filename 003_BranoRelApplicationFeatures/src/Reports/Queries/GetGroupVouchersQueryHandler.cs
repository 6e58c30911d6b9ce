/*
 * Builds a register of posted vouchers that touch any ledger in an account group or its descendant
 * groups, within a company and an inclusive date range. The handler loads the group, walks the
 * company's group tree to collect the subtree's ids, and resolves those ids to ledger ids. It then
 * finds the matching voucher ids and reloads those vouchers with their lines and ledgers. Each
 * voucher becomes one row; the result carries the period, the group's name and the sum of all
 * rows. An empty subtree or an empty period yields no rows and a zero total.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Reports.Queries;

public class GetGroupVouchersQueryHandler : IRequestHandler<GetGroupVouchersQuery, GroupVouchersDto>
{
    private readonly IApplicationDbContext _db;

    public GetGroupVouchersQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<GroupVouchersDto> Handle(GetGroupVouchersQuery request, CancellationToken cancellationToken)
    {
        var group = await _db.AccountGroups.AsNoTracking()
            .FirstOrDefaultAsync(g => g.Id == request.GroupId && g.CompanyId == request.CompanyId, cancellationToken);
        // The company filter means a group id from another company is reported as not found.
        if (group is null) throw new NotFoundException(nameof(AccountGroup), request.GroupId);

        // Descendant groups: the group vouchers register includes every ledger under the
        // group's full subtree, not just direct ledgers.
        var allGroups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == request.CompanyId)
            .ToListAsync(cancellationToken);
        // Groups whose parent is null or Guid.Empty are roots and get no entry here.
        var childrenByParent = allGroups
            .Where(g => g.ParentGroupId is not null && g.ParentGroupId != Guid.Empty)
            .GroupBy(g => g.ParentGroupId!.Value)
            .ToDictionary(gr => gr.Key, gr => gr.ToList());

        var groupIds = new HashSet<Guid> { request.GroupId };
        void AddDescendants(Guid parentId)
        {
            if (!childrenByParent.TryGetValue(parentId, out var children)) return;
            foreach (var c in children)
                if (groupIds.Add(c.Id)) AddDescendants(c.Id);
        }
        AddDescendants(request.GroupId);

        var ledgerIds = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == request.CompanyId && groupIds.Contains(l.AccountGroupId))
            .Select(l => l.Id)
            .ToListAsync(cancellationToken);

        if (ledgerIds.Count == 0)
            return new GroupVouchersDto(request.FromDate, request.ToDate, request.GroupId, group.Name,
                new List<VoucherRegisterLineDto>(), 0);

        var query =
            from line in _db.VoucherLines.AsNoTracking()
            join voucher in _db.Vouchers.AsNoTracking() on line.VoucherId equals voucher.Id
            where voucher.CompanyId == request.CompanyId
                && voucher.Status == VoucherStatus.Posted
                && voucher.VoucherDate >= request.FromDate
                && voucher.VoucherDate <= request.ToDate
                && ledgerIds.Contains(line.LedgerId)
            select voucher.Id;

        // Distinct is needed because a voucher with several lines in the subtree appears once per
        // line in the join.
        var voucherIds = await query.Distinct().ToListAsync(cancellationToken);
        if (voucherIds.Count == 0)
            return new GroupVouchersDto(request.FromDate, request.ToDate, request.GroupId, group.Name,
                new List<VoucherRegisterLineDto>(), 0);

        var vouchers = await _db.Vouchers.AsNoTracking()
            .Include(v => v.Lines).ThenInclude(l => l.Ledger)
            .Where(v => voucherIds.Contains(v.Id))
            .OrderBy(v => v.VoucherDate).ThenBy(v => v.VoucherNumber)
            .ToListAsync(cancellationToken);

        var items = new List<VoucherRegisterLineDto>();
        foreach (var v in vouchers)
        {
            // For example, a voucher with in-group lines of 100 and 50 and an outside line C gets
            // amount 150, and PartyName is C's ledger name.
            var inGroup = v.Lines.Where(l => ledgerIds.Contains(l.LedgerId)).ToList();
            // When every line is in the subtree, no counterparty is found and PartyName stays
            // null.
            var counterparty = v.Lines.FirstOrDefault(l => !ledgerIds.Contains(l.LedgerId));
            decimal amount = inGroup.Sum(l => l.Amount);

            items.Add(new VoucherRegisterLineDto(
                VoucherId: v.Id,
                VoucherDate: v.VoucherDate,
                VoucherNumber: v.VoucherNumber,
                PartyName: counterparty?.Ledger?.Name,
                Narration: v.Narration,
                Amount: amount));
        }

        return new GroupVouchersDto(request.FromDate, request.ToDate, request.GroupId, group.Name, items, items.Sum(l => l.Amount));
    }
}
