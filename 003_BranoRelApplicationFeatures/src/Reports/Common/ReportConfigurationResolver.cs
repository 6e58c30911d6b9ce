using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Reports;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Common;

/// <summary>
/// Shared lookup helpers for the per-company report configuration. Report builders
/// read parameters such as the account / item group a report runs under through one
/// of two shapes:
///
/// 1. <b>Single lookup</b>: one row for one report is needed, so
///    <see cref="ResolveAccountGroupIdAsync"/> / <see cref="ResolveItemGroupIdAsync"/>
///    query the configuration of that report. The request can override the saved
///    config on its own.
///
/// 2. <b>Bulk path</b>: when many reports are resolved per request, every config row
///    for the company is preloaded in one round-trip (<see cref="LoadAllAsync"/>) and
///    resolved per report without re-querying.
/// </summary>
public static class ReportConfigurationResolver
{
    /// <summary>
    /// Single-report account group lookup. Returns the override when set, otherwise the saved
    /// AccountGroupId for the report, otherwise null, meaning no filter.
    /// </summary>
    public static async Task<Guid?> ResolveAccountGroupIdAsync(
        IApplicationDbContext db,
        Guid companyId,
        string reportKey,
        Guid? explicitOverride,
        CancellationToken cancellationToken)
    {
        // The override wins without touching the database, so even an empty Guid passed in is
        // returned as is.
        if (explicitOverride.HasValue) return explicitOverride;

        // No tracking because the row is only read. If more than one row matches company and key,
        // FirstOrDefault picks an unspecified one.
        var cfg = await db.ReportConfigurations
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.CompanyId == companyId && c.ReportKey == reportKey, cancellationToken);
        return cfg?.AccountGroupId;
    }

    /// <summary>
    /// Item group counterpart of ResolveAccountGroupIdAsync: override, then the saved ItemGroupId,
    /// then null.
    /// </summary>
    public static async Task<Guid?> ResolveItemGroupIdAsync(
        IApplicationDbContext db,
        Guid companyId,
        string reportKey,
        Guid? explicitOverride,
        CancellationToken cancellationToken)
    {
        if (explicitOverride.HasValue) return explicitOverride;

        var cfg = await db.ReportConfigurations
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.CompanyId == companyId && c.ReportKey == reportKey, cancellationToken);
        return cfg?.ItemGroupId;
    }

    /// <summary>
    /// Single-report threshold lookup. Returns <paramref name="explicitOverride"/> when
    /// set; otherwise the saved <c>DaysThreshold</c> for the report;
    /// otherwise <paramref name="defaultDays"/>.
    /// </summary>
    public static async Task<int> ResolveDaysAsync(
        IApplicationDbContext db,
        Guid companyId,
        string reportKey,
        int? explicitOverride,
        int defaultDays,
        CancellationToken cancellationToken)
    {
        // Unlike the amount lookup, days are not clamped, so a zero or negative override or saved
        // value passes through unchanged.
        if (explicitOverride.HasValue) return explicitOverride.Value;

        var cfg = await db.ReportConfigurations
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.CompanyId == companyId && c.ReportKey == reportKey, cancellationToken);
        return cfg?.DaysThreshold ?? defaultDays;
    }

    /// <summary>
    /// Single-report minimum-amount lookup, mirror of <see cref="ResolveDaysAsync"/>.
    /// Override → saved <c>MinAmount</c> → default. Negative values are clamped to 0
    /// (no filter).
    /// </summary>
    public static async Task<decimal> ResolveMinAmountAsync(
        IApplicationDbContext db,
        Guid companyId,
        string reportKey,
        decimal? explicitOverride,
        decimal defaultAmount,
        CancellationToken cancellationToken)
    {
        // The clamp also applies to the override, so a request value of -5 yields 0.
        if (explicitOverride.HasValue) return Math.Max(0m, explicitOverride.Value);

        var cfg = await db.ReportConfigurations
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.CompanyId == companyId && c.ReportKey == reportKey, cancellationToken);
        // Missing row and a null MinAmount both fall back to the default, and a negative default
        // is clamped too.
        return Math.Max(0m, cfg?.MinAmount ?? defaultAmount);
    }

    /// <summary>Preload every configured report for a company in one round-trip.</summary>
    public static async Task<IReadOnlyDictionary<string, ReportConfiguration>> LoadAllAsync(
        IApplicationDbContext db,
        Guid companyId,
        CancellationToken cancellationToken)
    {
        // ToDictionaryAsync throws if two rows share a ReportKey, so this path relies on the key
        // being unique per company. Keys are compared with the default ordinal string comparer.
        return await db.ReportConfigurations
            .AsNoTracking()
            .Where(c => c.CompanyId == companyId)
            .ToDictionaryAsync(c => c.ReportKey, cancellationToken);
    }

    /// <summary>Resolve from a preloaded map: override → saved <c>AccountGroupId</c> → null (no filter).</summary>
    public static Guid? ResolveAccountGroupId(
        IReadOnlyDictionary<string, ReportConfiguration> configs,
        string reportKey,
        Guid? explicitOverride)
    {
        if (explicitOverride.HasValue) return explicitOverride;
        // A report with no row resolves to null, the same result as a row with no group.
        return configs.TryGetValue(reportKey, out var cfg) ? cfg.AccountGroupId : null;
    }

    /// <summary>Resolve from a preloaded map: override → saved <c>ItemGroupId</c> → null (no filter).</summary>
    public static Guid? ResolveItemGroupId(
        IReadOnlyDictionary<string, ReportConfiguration> configs,
        string reportKey,
        Guid? explicitOverride)
    {
        if (explicitOverride.HasValue) return explicitOverride;
        return configs.TryGetValue(reportKey, out var cfg) ? cfg.ItemGroupId : null;
    }
}
