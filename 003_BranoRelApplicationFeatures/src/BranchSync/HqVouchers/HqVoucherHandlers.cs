/*
 * Two MediatR handlers manage the records that track vouchers sent from head office to branches.
 * The send command checks branch scope, loads the active branch and the voucher within the
 * company, and uses the voucher's own branch and any existing record to decide whether sending is
 * allowed. It then builds, serializes and hashes a payload, assigns the voucher to the branch, and
 * creates, resends or retries the record before one save. The query returns up to 500 of the
 * newest records and attaches branch codes and names. When no current-user service is injected,
 * both handlers skip their scope checks.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.HqVouchers;

public sealed record SendVoucherToBranchCommand(Guid CompanyId, Guid VoucherId, Guid BranchId) : IRequest<HqBranchVoucherDto>;

/// <summary>
/// All three ids must be non-empty Guids, so a default Guid is rejected before the handler runs.
/// </summary>
public sealed class SendVoucherToBranchCommandValidator : AbstractValidator<SendVoucherToBranchCommand>
{
    public SendVoucherToBranchCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.VoucherId).NotEmpty().WithMessage("Choose the voucher to send.");
        RuleFor(x => x.BranchId).NotEmpty().WithMessage("Choose the branch.");
    }
}

public sealed class SendVoucherToBranchCommandHandler : IRequestHandler<SendVoucherToBranchCommand, HqBranchVoucherDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService? _user;

    public SendVoucherToBranchCommandHandler(IApplicationDbContext db, ICurrentUserService? user = null)
    {
        _db = db;
        _user = user;
    }

    public async Task<HqBranchVoucherDto> Handle(SendVoucherToBranchCommand request, CancellationToken ct)
    {
        // A scoped HO user can only send vouchers to a branch they can reach.
        if (_user is not null)
            await BranchScope.EnsureAsync(_db, _user, request.CompanyId, request.BranchId, ct);

        var branch = await _db.Branches.FirstOrDefaultAsync(
            b => b.Id == request.BranchId && b.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("Branch", request.BranchId);
        // A branch must be flagged active and also have Active activation status; either one alone
        // is not enough.
        if (!branch.IsActive || branch.ActivationStatus != BranchActivationStatus.Active)
            throw new ConflictException($"Branch {branch.BranchCode} is {branch.ActivationStatus} - activate it before sending vouchers to it.");

        var voucher = await _db.Vouchers.Include(v => v.VoucherType)
            .FirstOrDefaultAsync(v => v.Id == request.VoucherId && v.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("Voucher", request.VoucherId);

        var existing = await _db.HqBranchVouchers
            .FirstOrDefaultAsync(h => h.CompanyId == request.CompanyId && h.VoucherId == voucher.Id, ct);

        // A voucher tied to a different branch is always refused, and the message depends on
        // whether an HQ record exists. A voucher whose branch is this branch and that has no
        // record came from the branch itself. A cancelled voucher is refused only when it has no
        // record, so a cancellation of an already sent voucher can still be sent again.
        if (voucher.BranchId is Guid own && own != branch.Id)
            throw new ConflictException(existing is not null
                ? $"Voucher {voucher.VoucherNumber} was already sent to another branch. A voucher belongs to one branch only."
                : $"Voucher {voucher.VoucherNumber} was entered at a branch, so it cannot be sent to branch {branch.BranchCode}.");
        if (voucher.BranchId == branch.Id && existing is null)
            throw new ConflictException($"Voucher {voucher.VoucherNumber} came from branch {branch.BranchCode} itself - it already has it.");
        if (voucher.Status == VoucherStatus.Cancelled && existing is null)
            throw new ConflictException($"Voucher {voucher.VoucherNumber} is cancelled - there is nothing to send.");

        // A null payload is treated as a deleted voucher.
        var payload = await SyncVoucherPayloadBuilder.BuildAsync(_db, request.CompanyId, voucher.Id, ct)
            ?? throw new ConflictException($"Voucher {voucher.VoucherNumber} is deleted - there is nothing to send.");

        var json = SyncJson.Serialize(payload);
        var checksum = SyncJson.Sha256(json);
        // The amount is the sum of debit-side lines; for example, debits of 100 and 50 against a
        // 150 credit give 150.
        var amount = payload.Lines.Where(l => l.Side == BalanceType.Debit).Sum(l => l.Amount);
        var typeName = voucher.VoucherType?.Name ?? payload.VoucherTypeName;

        // Whatever happens on the branch later, the voucher now belongs there.
        voucher.SetBranchId(branch.Id);

        // With no record, one is created. If the checksum differs, Resend stores the new content.
        // If the checksum is the same and the status is "Failed", Retry is called. Otherwise the
        // record is left unchanged, and only the voucher's branch assignment is saved. Checksums
        // are compared ignoring case.
        if (existing is null)
        {
            existing = HqBranchVoucher.Create(request.CompanyId, branch.Id, voucher.Id,
                voucher.VoucherNumber, typeName, voucher.VoucherDate, amount, json, checksum);
            _db.HqBranchVouchers.Add(existing);
        }
        else if (!string.Equals(existing!.ChecksumSha256, checksum, StringComparison.OrdinalIgnoreCase)
                 || existing.Status == "Failed")
        {
            // The HQ copy was edited, or a previous send failed - queue a fresh send.
            if (string.Equals(existing.ChecksumSha256, checksum, StringComparison.OrdinalIgnoreCase))
                existing.Retry();
            else
                existing.Resend(voucher.VoucherNumber, typeName, voucher.VoucherDate, amount, json, checksum);
        }

        // One save persists the voucher's branch change and the record change together.
        await _db.SaveChangesAsync(ct);
        // The null-forgiving operator holds here because the record was either found or just
        // created.
        return HqBranchVoucherMapping.ToDto(existing!, branch.BranchCode, branch.BranchName);
    }
}

public sealed record GetHqBranchVouchersQuery(Guid CompanyId, Guid? BranchId, string? Status) : IRequest<List<HqBranchVoucherDto>>;

public sealed class GetHqBranchVouchersQueryHandler : IRequestHandler<GetHqBranchVouchersQuery, List<HqBranchVoucherDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService? _user;

    public GetHqBranchVouchersQueryHandler(IApplicationDbContext db, ICurrentUserService? user = null)
    {
        _db = db;
        _user = user;
    }

    public async Task<List<HqBranchVoucherDto>> Handle(GetHqBranchVouchersQuery request, CancellationToken ct)
    {
        var q = _db.HqBranchVouchers.AsNoTracking().Where(h => h.CompanyId == request.CompanyId);
        // Guid.Empty counts as no branch filter.
        if (request.BranchId is Guid b && b != Guid.Empty)
            q = q.Where(h => h.BranchId == b);
        if (!string.IsNullOrWhiteSpace(request.Status))
            q = q.Where(h => h.Status == request.Status);
        // The branch filter applies only when AllowedAsync returns a non-null set; a null result
        // leaves the query unrestricted.
        if (_user is not null && (await BranchScope.AllowedAsync(_db, _user, request.CompanyId, ct)) is { } allowed)
            q = q.Where(h => allowed.Contains(h.BranchId));

        // The 500-row cap is applied after all filters, newest records first.
        var rows = await q.OrderByDescending(h => h.CreatedAtUtc).Take(500).ToListAsync(ct);

        var ids = rows.Select(r => r.BranchId).Distinct().ToList();
        // Branch names for all returned rows are fetched in one query.
        var branches = await _db.Branches.AsNoTracking().Where(x => ids.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => (x.BranchCode, x.BranchName), ct);

        // When a branch is not found, TryGetValue leaves the tuple at its default, so the code
        // becomes "?" and the null name becomes "Unknown branch".
        return rows.Select(r => HqBranchVoucherMapping.ToDto(r,
            branches.TryGetValue(r.BranchId, out var bi) ? bi.BranchCode : "?",
            bi.BranchName ?? "Unknown branch")).ToList();
    }
}

