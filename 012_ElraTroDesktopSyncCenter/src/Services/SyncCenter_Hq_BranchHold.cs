/*
 * Declares two immutable records for sync-center results: the hold state of a branch install, and
 * the outcome of checking a restore against HQ, with voucher counts, month rows, findings and
 * problems.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ElraTro.Desktop.SyncCenter.Services;
using BranoRel.Application.Features.BranchSync;
using BranoRel.Domain.Enums;
using RestoreCheck = BranoRel.Application.Features.BranchSync.RestoreCheck;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace ElraTro.Desktop.SyncCenter.Services;

/// <summary>
/// As a positional record, equality compares all five values; Reason, Since and VerifiedAtUtc may
/// be null.
/// </summary>
public sealed record BranchHoldState(
    bool IsBranch,
    bool OnHold,
    string? Reason,
    DateTimeOffset? Since,
    DateTimeOffset? VerifiedAtUtc); // bu durum ne zaman kontrol edildi

/// <summary>
/// Matched and Outcome sum up the check, the integer counts and three read-only lists give its
/// detail, and ReportPath may be null.
/// </summary>
public sealed record RestoreVerificationResult(
    bool Matched,
    string Outcome,
    int HqVouchers, int BranchVouchers,
    int Downloaded, int Updated, int DeletedHere, int Resent, int Conflicts, int Remaining,
    int MasterPackages,
    IReadOnlyList<RestoreCheck.RestoreMonthRow> Months,
    IReadOnlyList<RestoreCheck.RestoreFinding> Findings,
    IReadOnlyList<string> Problems,
    string? ReportPath);
