/*
 * Stores the summary of one finished restore check as a new BranchRestoreCheck record and returns
 * its id. The caller is checked first, and the credential it yields supplies the record's
 * credential id and a fallback device label. Argument errors from the entity factory are turned
 * into validation errors before anything is saved.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using MediatR;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>گزارش پایان یک بازبینی بازیابی (دستی یا از پس از رسیدگی) — یک رکورد خلاصه‌ی مستقل که هیچ تغییری زنده ایجاد نمی‌کند.</summary>
public record ReportRestoreCheckCommand(Guid CompanyId, Guid BranchId, RestoreCheckReportRequest Report)
    : IRequest<Guid>, ICompanyScopedRequest;

public class ReportRestoreCheckCommandHandler : IRequestHandler<ReportRestoreCheckCommand, Guid>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public ReportRestoreCheckCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db; _currentUser = currentUser;
    }

    public async Task<Guid> Handle(ReportRestoreCheckCommand request, CancellationToken ct)
    {
        // The guard runs before the report is null-checked, so an unauthorised caller is rejected
        // even when the report is missing. Only the credential from the returned pair is kept.
        var (_, credential) = await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, ct);
        // A null report fails with a validation error under the key "report".
        var r = request.Report ?? throw new ValidationAppException(new Dictionary<string, string[]>
        {
            ["report"] = new[] { "The report is empty." },
        });

        BranchRestoreCheck check;
        try
        {
            // A blank or whitespace device falls back to the credential's DeviceLabel. The
            // remaining counts and timestamps are passed through as reported.
            check = BranchRestoreCheck.Create(
                request.CompanyId, request.BranchId, credential.Id,
                device: string.IsNullOrWhiteSpace(r.Device) ? credential.DeviceLabel : r.Device,
                trigger: r.Trigger, startedAtUtc: r.StartedAtUtc, finishedAtUtc: r.FinishedAtUtc, outcome: r.Outcome,
                hqVouchers: r.HqVouchers, branchVouchers: r.BranchVouchers,
                downloaded: r.Downloaded, updated: r.Updated, deletedAtBranch: r.DeletedAtBranch,
                resent: r.Resent, conflicts: r.Conflicts, remaining: r.Remaining,
                masterPackages: r.MasterPackages, summary: r.Summary);
        }
        catch (ArgumentException ex)
        {
            // Any ArgumentException from Create is reported under the key "outcome", whichever
            // argument caused it.
            throw new ValidationAppException(new Dictionary<string, string[]> { ["outcome"] = new[] { ex.Message } });
        }

        _db.BranchRestoreChecks.Add(check);
        // The record is saved before its Id is returned, so the caller receives the id of a
        // persisted row.
        await _db.SaveChangesAsync(ct);
        return check.Id;
    }
}
