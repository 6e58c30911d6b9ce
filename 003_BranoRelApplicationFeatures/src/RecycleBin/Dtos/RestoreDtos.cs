using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.RecycleBin.Dtos;

/// <summary>
/// What a Recycle Bin restore of a deleted ledger would run into, and whether any of it blocks the
/// restore outright.
/// </summary>
public record LedgerRestoreImpactDto(
    Guid LedgerId,
    string Name,
    bool HasBlockingCollision,
    IReadOnlyList<RestoreImpactWarningDto> Warnings);

/// <summary>
/// Success is true only when the operation went through; refusals surface as exceptions, so Message
/// otherwise carries the completion text shown to the user.
/// </summary>
public record RestoreResultDto(bool Success, string Message);
