/*
 * Declares positional records for data-safe backups: an upload's id, part size and bytes received
 * so far; a request to start a backup with its size, SHA-256 text and database details; and
 * per-branch status and overview rows.
 */
using BranoRel.Application.Features.BranchSync.DataSafe;
using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.BranchSync.DataSafe
{
    public record DataSafeUploadDto(Guid Id, int PartSize, long ReceivedBytes);

    /// <summary>
    /// LastVoucherDate is nullable, so a request can start a backup without a last voucher date.
    /// </summary>
    public record StartDataSafeBackupRequest(
        DateTimeOffset TakenAtUtc, long SizeBytes, string Sha256, long DatabaseBytes, int KeyVersion,
        string DatabaseName, string AppVersion, int Vouchers, DateOnly? LastVoucherDate, string Device);

    public record BranchDataSafeStatusDto(
        Guid BranchId, IReadOnlyList<DataSafeBackupDto> Backups,
        DateTimeOffset? LastBackupAtUtc, bool Stale, long? HqFreeBytes, string HqFolder);

    public record DataSafeOverviewRowDto(
        Guid BranchId, DateTimeOffset? LastBackupAtUtc, long? LastSizeBytes,
        int ReadyCount, bool Stale, string? LastFailure);
}
