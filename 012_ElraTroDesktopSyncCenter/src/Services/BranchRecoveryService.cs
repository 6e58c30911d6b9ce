using System;
using System.Collections.Generic;
using BranoRel.Application.Features.BranchSync;

namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>The laptop's local database and the enrollment it holds, if any.</summary>
public sealed record LocalDatabaseState(
    bool Exists,
    bool Readable,
    string? Problem,
    Guid? CompanyId,
    string? CompanyName,
    Guid? EnrolledBranchId,
    string? EnrolledBranchCode,
    int Vouchers,
    int UnsentVouchers);

/// <summary>HQ's side and this PC's side of the recovery check.</summary>
public sealed record RecoveryCheck(
    BranchRecoverySummaryDto Hq,
    string Server,
    string Database,
    LocalDatabaseState Local,
    string? BlockReason);

/// <summary>What a recovery did.</summary>
public sealed record RecoveryOutcome(
    bool Ok,
    string TempDatabase,
    Guid NewCompanyId,
    string NewCompanyName,
    int FromHq,
    int FromThisPc,
    int DeletedSkipped,
    IReadOnlyList<string> NotRecovered,
    IReadOnlyList<string> Checks,
    IReadOnlyList<string> Warnings,
    string ReportPath);
