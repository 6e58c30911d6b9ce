using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>
/// Pages the latest voucher states after AfterSequence, at most Take items per page.
/// </summary>
public record GetRestoreManifestQuery(Guid CompanyId, Guid BranchId, long AfterSequence, int Take)
    : IRequest<RestoreManifestPageDto>, ICompanyScopedRequest;
