using System;
using System.Collections.Generic;

namespace BranoRel.Application.Features.RecycleBin.Dtos;

/// <summary>
/// One soft-deleted master row shown in the recycle bin. Carries no soft-delete flag, since every
/// row in this list is soft-deleted.
/// </summary>
public record RecycleBinMasterDto(
    string Kind,
    string KindLabel,
    Guid Id,
    string Name,
    string Detail,
    DateTimeOffset DeletedAtUtc,
    string DeletedByUserName
);

/// <summary>
/// The warnings to show before a single master is restored, and whether a collision blocks it.
/// </summary>
public record MasterRestoreImpactDto(
    string Kind,
    Guid Id,
    string Name,
    bool HasBlockingCollision,
    IReadOnlyList<RestoreImpactWarningDto> Warnings
);

/// <summary>
/// A row left in the recycle bin when it is emptied, with the reason it was kept.
/// </summary>
public record RecycleBinKeptDto(string Kind, string KindLabel, Guid Id, string Name, string Reason);

/// <summary>
/// Result of emptying the recycle bin. <see cref="Kept"/> lists every row that stayed in the bin.
/// </summary>
public record EmptyRecycleBinResultDto(
    bool DryRun,
    int VouchersRemoved,
    int MastersRemoved,
    IReadOnlyList<RecycleBinKeptDto> Kept
);

/// <summary>
/// The warnings to show before a deleted voucher is restored, and whether a collision blocks it.
/// </summary>
public record VoucherRestoreImpactDto(
    Guid VoucherId,
    string VoucherNumber,
    bool HasBlockingCollision,
    IReadOnlyList<RestoreImpactWarningDto> Warnings
);

/// <summary>
/// One restore warning, as a severity and a message.
/// </summary>
public record RestoreImpactWarningDto(string Severity, string Message);
