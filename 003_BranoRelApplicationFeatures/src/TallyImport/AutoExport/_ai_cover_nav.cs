/*
 * Immutable positional records with no logic of their own, carrying the fields for saving an
 * export profile and for passing device export schedules, export data and run results.
 */
using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.TallyImport.AutoExport
{
    /// <summary>
    /// Records compare lists by reference, not content, and the List members can still be changed
    /// after construction.
    /// </summary>
    public sealed record SaveTallyExportProfileRequest(
        string Name, bool IsEnabled, Guid RunnerBranchId, List<Guid> BranchIds,
        bool PerBranch, string TallyCompanyName, bool WithInventory, bool IncludeMasters,
        DateOnly FromDate, int IntervalMinutes);

    /// <summary>
    /// LastRunAtUtc and LastRunOk are nullable, so either may be absent.
    /// </summary>
    public sealed record DeviceTallyExportDto(Guid Id, string Name, int IntervalMinutes, bool Due,
        bool RunRequested, DateTimeOffset? LastRunAtUtc, bool? LastRunOk, string LastMessage,
        List<TallyExportTargetDto> Targets);

    public sealed record DeviceTallyExportDataDto(string Kind, string TallyCompanyName,
        List<string> Parts, bool MastersIncluded, int Vouchers);

    public sealed record DeviceTallyExportResultRequest(bool Ok, string Message, int Created,
        int Altered, int Errors, bool MastersSent, string MachineName);
}
