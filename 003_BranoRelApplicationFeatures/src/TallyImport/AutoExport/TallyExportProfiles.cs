using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.MultiBranch;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace BranoRel.Application.Features.TallyImport.AutoExport;

/// <summary>
/// Shared logic for the per-branch Tally export orchestrator — target resolution,
/// due-check, DTO mapping, and the profile branch list parsing.
/// </summary>
internal static class TallyExportProfiles
{
    /// <summary>
    /// Parses the profile's branch id list. Malformed JSON or a JSON null gives an empty list,
    /// which callers treat as all branches.
    /// </summary>
    public static List<Guid> Ids(string json)
    {
        try { return JsonSerializer.Deserialize<List<Guid>>(json) ?? new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>
    /// The Tally target(s) a profile pushes to. Per-branch (default) = one per
    /// selected branch (all active branches when none are selected); otherwise a
    /// single combined target for the chosen scope.
    /// </summary>
    public static async Task<List<TallyExportTargetDto>> TargetsAsync(
        IApplicationDbContext db, TallyExportProfile p, CancellationToken ct)
    {
        // Falls back to "Company" when the company row is missing, so target names are never null.
        var company = await db.Companies.AsNoTracking()
            .Where(c => c.Id == p.CompanyId).Select(c => c.Name).FirstOrDefaultAsync(ct)
            ?? "Company";
        // The Tally company configured for the company's sync, used when the
        // profile names none; else the company name.
        var tallyLogin = await db.TallySyncConfigurations.AsNoTracking()
            .Where(c => c.CompanyId == p.CompanyId).Select(c => c.TallyCompanyName)
            .FirstOrDefaultAsync(ct);

        var chosen = Ids(p.BranchIdsJson);
        var branches = await db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == p.CompanyId && b.IsActive)
            .OrderByDescending(b => b.IsHeadquarters).ThenBy(b => b.BranchCode)
            .Select(b => new { b.Id, b.BranchCode, b.BranchName }).ToListAsync(ct);
        // Chosen ids that are inactive or belong to another company drop out here, so the label
        // and count reflect only matching active branches.
        if (chosen.Count > 0) branches = branches.Where(b => chosen.Contains(b.Id)).ToList();

        // Per-branch collapses to one combined target only when the selection leaves at most one
        // active branch. With no selection and no active branches, the branch list below is empty
        // and no targets come back.
        if (!p.PerBranch || (branches.Count <= 1 && chosen.Count > 0))
        {
            // Combined: one export covering the scope.
            var combined = p.TallyCompanyName ?? (string.IsNullOrWhiteSpace(tallyLogin) ? company : tallyLogin.Trim());
            var label = chosen.Count == 0 ? "All branches combined"
                : branches.Count == 1 ? branches[0].BranchName
                : $"{branches.Count} branches combined";
            return new() { new TallyExportTargetDto(null, label, combined) };
        }

        return branches.Select(b => new TallyExportTargetDto(
            b.Id, b.BranchName, company + " - " + b.BranchName)).ToList();
    }

    /// <summary>The next scheduled run; null while the profile is off.</summary>
    public static DateTimeOffset? NextRun(TallyExportProfile p) =>
        p.IsEnabled ? (p.LastRunAtUtc?.AddMinutes(p.IntervalMinutes) ?? DateTimeOffset.UtcNow) : null;

    /// <summary>
    /// Due now: enabled, and either an immediate run was requested or the
    /// interval has elapsed since the last run.
    /// </summary>
    public static bool Due(TallyExportProfile p, DateTimeOffset now) =>
        p.IsEnabled && (p.RunRequested ||
                        p.LastRunAtUtc is null ||
                        p.LastRunAtUtc.Value.AddMinutes(p.IntervalMinutes) <= now);

    /// <summary>
    /// Issues three to five queries per profile (runner, company, sync config, branches), so
    /// mapping long lists costs that many round trips each.
    /// </summary>
    public static async Task<TallyExportProfileDto> ToDtoAsync(
        IApplicationDbContext db, TallyExportProfile p, CancellationToken ct)
    {
        // "Running now" — the PC that was doing this job reported back recently.
        // A finished run, a stopped app, or a PC that died all leave this stale.
        var runner = await db.Branches.AsNoTracking()
            .Where(b => b.Id == p.RunnerBranchId).Select(b => new { b.BranchName, b.LastSyncAtUtc })
            .FirstOrDefaultAsync(ct);
        // Running means the runner branch reported within the last 10 minutes. A missing branch or
        // a null sync time reads as not running.
        var running = runner?.LastSyncAtUtc is { } seen &&
                      seen > DateTimeOffset.UtcNow.AddMinutes(-10);

        return new TallyExportProfileDto(
            p.Id, p.Name, p.IsEnabled,
            p.RunnerBranchId, runner?.BranchName, Ids(p.BranchIdsJson), p.PerBranch, p.TallyCompanyName,
            p.WithInventory, p.IncludeMasters, p.FromDate, p.IntervalMinutes, p.RunRequested,
            p.LastRunAtUtc, p.LastSuccessAtUtc, p.LastRunOk, p.LastMessage,
            p.LastCreated, p.LastAltered, p.LastErrors, p.LastMachine, p.WatermarkUtc,
            NextRun(p), await TargetsAsync(db, p, ct), running);
    }
}
