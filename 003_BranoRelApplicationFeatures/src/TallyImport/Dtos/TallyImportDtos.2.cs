using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.BranchSync;
using BranoRel.Domain.Entities.TallyImport;
using BranoRel.Domain.Enums;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>
/// The audit switch. <see cref="Report"/> records findings for admin review.
/// </summary>
public enum TallyAuditMode
{
    /// <summary>
    /// Off is zero, so an unset mode means no audit is run.
    /// </summary>
    Off = 0,
    Report = 1,
}

/// <summary>Structured skip vocabulary for <see cref="TallyVoucherSkip.Kind"/>.</summary>
public static class TallySkipKinds
{
    /// <summary>
    /// Skips are recorded under these exact kinds, so renaming one breaks matching on skips already
    /// stored.
    /// </summary>
    public const string AlreadyImported = "AlreadyImported";
    public const string EchoedFromErp = "EchoedFromErp";
    public const string Rejected = "Rejected";
    public const string DeletedInErp = "DeletedInErp";
}
