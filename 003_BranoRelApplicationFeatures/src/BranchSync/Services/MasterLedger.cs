using BranoRel.Domain.Enums;

namespace BranoRel.Application.Features.BranchSync.Services;

/// <summary>
/// Slim ledger snapshot exposed across the wire to the HO incrementally sync
/// ledger sweep. Deliberately excludes opening balance + financial-year flags
/// because those are tenant-local accounting state.
/// </summary>
public sealed record MasterLedger(
    string Name,
    string GroupName,
    string? Alias,
    string? Address,
    string? State,
    string? PinCode,
    string? Gstin,
    GstRegistrationType? GstRegistrationType,
    string? Pan,
    string? Email,
    string? PhoneNumber,
    decimal? GstRatePercent,
    bool IsActive);
