using MediatR;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>Filiyanin deger-butunlugu (cift-hesap) askida mi — HQ admin gorunurlugu icin (filiyal degilse IsBranch=false).</summary>
public record BranchIntegrityStatusDto(
    bool IsBranch,
    string? BranchCode,
    bool IsOnHold,
    string? Reason,
    DateTimeOffset? HoldSinceUtc,
    DateTimeOffset? VerifiedAtUtc);

/// <summary>
/// Carries only the company id; the branch is found from that company's active identity.
/// </summary>
public record GetBranchIntegrityStatusQuery(Guid CompanyId) : IRequest<BranchIntegrityStatusDto>, ICompanyScopedRequest;
