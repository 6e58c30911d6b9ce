using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.Accounting;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.TallyImport.AutoExport;

/// <summary>
/// The branch PC asks for the Tally XML of ONE Export Profile it runs: the
/// masters, or the vouchers (per calendar month, or since the watermark),
/// for one Tally company that the profile feeds.
/// </summary>
public sealed record GetDeviceTallyExportDataQuery(
    Guid CompanyId,
    Guid BranchId,
    Guid ProfileId,
    // "masters" or "vouchers".
    string Kind,
    // The Tally company this export sends to; null picks the profile's
    // target that has no branch of its own.
    Guid? TargetBranchId)
    : IRequest<DeviceTallyExportDataDto>;

/// <summary>
/// Serves one Export Profile's data to the branch PC that runs it; the caller must be that
/// profile's runner branch, checked before anything is read or written.
/// </summary>
public sealed class GetDeviceTallyExportDataQueryHandler
    : IRequestHandler<GetDeviceTallyExportDataQuery, DeviceTallyExportDataDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;
    private readonly ITallyXmlExportService _xml;

    public GetDeviceTallyExportDataQueryHandler(
        IApplicationDbContext db, ICurrentUserService user, ITallyXmlExportService xml)
    { _db = db; _user = user; _xml = xml; }

    public async Task<DeviceTallyExportDataDto> Handle(GetDeviceTallyExportDataQuery request, CancellationToken ct)
    {
        // Runs before the profile lookup, so a caller that fails the branch check learns nothing
        // about which profiles exist.
        await BranchCallerGuard.EnsureAsync(_db, _user, request.CompanyId, request.BranchId, ct);

        TallyExportProfile profile = await _db.TallyExportProfiles
            .FirstOrDefaultAsync(x => x.Id == request.ProfileId && x.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("TallyExportProfile", request.ProfileId);

        // Only the runner branch may pull; a second PC running the same profile would stamp the
        // data-taken time and export the same records twice.
        if (profile.RunnerBranchId != request.BranchId)
            throw new ForbiddenException("This Tally export is run by another branch's Sync Center.");

        // Which Tally company this walk feeds. A profile may feed several; the
        // PC says which one this call is for.
        var targets = await TallyExportProfiles.TargetsAsync(_db, profile, ct);
        // A null TargetBranchId matches only a target whose BranchId is also null, so null means
        // the target without a branch of its own.
        TallyExportTargetDto target =
            targets.FirstOrDefault(t => t.BranchId == request.TargetBranchId)
            // The PC asked for one its profile no longer feeds. Stop rather
            // than export into the wrong company.
            ?? throw new ValidationException(
                "That Tally company is not part of this export any more - refresh the list.");

        // The Branch Ids the records must belong to: the target's own branch,
        // else the profile's branches, else none (process-wide).
        var scopeIds = TallyExportProfiles.Ids(profile.BranchIdsJson);
        // A target with a branch narrows the scope to that one branch, even when the profile lists
        // others.
        var branchIds = target.BranchId is { } tb ? new List<Guid> { tb }
            : scopeIds.Count > 0 ? scopeIds : null; // Books From = process-wide
        var scope = new TallyExportScope(branchIds, target.TallyCompanyName);

        // Record that the PC has taken the data.
        var now = DateTimeOffset.UtcNow;
        // Stamped and saved before any XML is built, so a call that later throws still counts as
        // taken.
        profile.MarkDataTaken(now);
        await _db.SaveChangesAsync(ct);

        if (string.Equals(request.Kind, "masters", StringComparison.OrdinalIgnoreCase))
        {
            // With IncludeMasters off, the masters answer is always an empty list, whatever has
            // changed.
            if (!profile.IncludeMasters || !await MastersChangedAsync(profile, ct))
                // EMPTY when the masters are off or nothing changed since they
                // were last sent, so the same masters are not posted again.
                return new DeviceTallyExportDataDto("masters", target.TallyCompanyName, new List<string>(), false, 0);

            List<string> batches = await _xml.GenerateMastersXmlBatchesAsync(
                profile.CompanyId, 200, !profile.WithInventory, ct, scope);
            return new DeviceTallyExportDataDto("masters", target.TallyCompanyName, batches, true, 0);
        }

        var pieces = new List<string>();
        int count = 0;

        // With a watermark: ask only what changed since, in ONE piece.
        if (profile.WatermarkUtc is { } mark)
        {
            // Watermark mode passes no date range, so every change since the mark comes back as
            // one piece, however many months it spans.
            string xml = await _xml.GenerateVouchersXmlAsync(
                profile.CompanyId, null, null, null, !profile.WithInventory,
                mark, false, ct, scope);
            // Count is run twice on the same text; both calls give the same result.
            count += Count(xml);
            if (Count(xml) > 0) pieces.Add(xml);
        }
        else
        {
            // One piece per calendar month the range covers, from the
            // profile's FromDate onward.
            // "today" is taken in IST (UTC+5:30), plus one day.
            var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(5.5)).AddDays(1);
            // Starts on the first of FromDate's month; for example, FromDate 15 March gives the
            // months March, April and so on.
            var month = new DateOnly(profile.FromDate.Year, profile.FromDate.Month, 1);
            // A month is walked only while its first day is on or before the bound, so a month
            // starting after tomorrow in IST is never asked for.
            while (month <= today)
            {
                // Only the first month is clipped to FromDate; for example, FromDate 15 March
                // gives 15 March to 31 March.
                var lo = month < profile.FromDate ? profile.FromDate : month;
                // The last day of the month: 1 Feb plus one month minus one day gives 28 or 29
                // Feb.
                var hi = month.AddMonths(1).AddDays(-1);
                string xml = await _xml.GenerateVouchersXmlAsync(
                    profile.CompanyId,
                    lo.ToDateTime(TimeOnly.MinValue),
                    hi.ToDateTime(TimeOnly.MinValue),
                    null,
                    !profile.WithInventory,
                    null, false, ct, scope);
                int monthCount = Count(xml);
                // Months with no vouchers add no piece, so the list can be empty while the request
                // still succeeds.
                if (monthCount != 0)
                {
                    count += monthCount;
                    pieces.Add(xml);
                }
                month = month.AddMonths(1);
            }
        }

        return new DeviceTallyExportDataDto("vouchers", target.TallyCompanyName, pieces, false, count);
    }

    /// <summary>
    /// Counts occurrences of "&lt;VOUCHER " with the trailing space, so tags like &lt;VOUCHERTYPE
    /// are not counted. Empty text gives 0.
    /// </summary>
    private static int Count(string xmlText)
    {
        int n = 0;
        for (var i = xmlText.IndexOf("<VOUCHER ", StringComparison.Ordinal);
             i >= 0; i = xmlText.IndexOf("<VOUCHER ", i + 9, StringComparison.Ordinal)) n++;
        return n;
    }

    private async Task<bool> MastersChangedAsync(TallyExportProfile profile, CancellationToken ct)
    {
        // The masters have never gone across yet.
        if (profile.MastersSentAtUtc is not { } sent) return true;

        var companyId = profile.CompanyId;

        // A master counts when it is NEW since the last export or was CHANGED
        // since.
        bool changed =
            await _db.Ledgers.IgnoreQueryFilters()
                .AnyAsync(l => l.CompanyId == companyId
                            && (l.CreatedAtUtc >= sent || l.LastModifiedAtUtc >= sent), ct);

        // Each table is checked only while nothing has changed yet; the first hit stops the
        // remaining queries.
        if (!changed)
            changed = await _db.AccountGroups.IgnoreQueryFilters()
                .AnyAsync(g => g.CompanyId == companyId
                            && (g.CreatedAtUtc >= sent || g.LastModifiedAtUtc >= sent), ct);

        // Stock items, their groups and units ride the same masters XML, so a
        // change there must also re-send them when inventory is included.
        if (!changed && profile.WithInventory)
        {
            changed =
                await _db.StockItems.IgnoreQueryFilters()
                    .AnyAsync(s => s.CompanyId == companyId
                                && (s.CreatedAtUtc >= sent || s.LastModifiedAtUtc >= sent), ct)
                || await _db.StockItemGroups.IgnoreQueryFilters()
                    .AnyAsync(s => s.CompanyId == companyId
                                && (s.CreatedAtUtc >= sent || s.LastModifiedAtUtc >= sent), ct)
                || await _db.Units.IgnoreQueryFilters()
                    .AnyAsync(s => s.CompanyId == companyId
                                && (s.CreatedAtUtc >= sent || s.LastModifiedAtUtc >= sent), ct);
        }

        return changed;
    }
}

/// <summary>
/// The PC's end-of-walk report: what the run did and the message to show.
/// </summary>
public sealed record ReportDeviceTallyExportCommand(
    Guid CompanyId,
    Guid BranchId,
    Guid ProfileId,
    DeviceTallyExportResultRequest Result) : IRequest<bool>;

/// <summary>
/// Stores the PC's report on the profile; it is guarded the same way as the data pull.
/// </summary>
public sealed class ReportDeviceTallyExportCommandHandler
    : IRequestHandler<ReportDeviceTallyExportCommand, bool>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;

    public ReportDeviceTallyExportCommandHandler(IApplicationDbContext db, ICurrentUserService user)
    { _db = db; _user = user; }

    public async Task<bool> Handle(ReportDeviceTallyExportCommand request, CancellationToken ct)
    {
        await BranchCallerGuard.EnsureAsync(_db, _user, request.CompanyId, request.BranchId, ct);

        TallyExportProfile profile = await _db.TallyExportProfiles
            .FirstOrDefaultAsync(x => x.Id == request.ProfileId && x.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("TallyExportProfile", request.ProfileId);

        if (profile.RunnerBranchId != request.BranchId)
            throw new ForbiddenException("This Tally export is run by another branch's Sync Center.");

        var r = request.Result;
        // The server's clock stamps the run, not the PC's.
        profile.RecordRun(
            r.Ok, r.Message, r.Created, r.Altered, r.Errors, r.MastersSent,
            r.MachineName, DateTimeOffset.UtcNow);
        await _db.SaveChangesAsync(ct);
        return true;
    }
}
