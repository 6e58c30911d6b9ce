using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

/// <summary>
/// Hydrates the LATEST-version payload for each requested voucher id.
/// </summary>
public record GetRestorePayloadsQuery(
    Guid CompanyId,
    Guid BranchId,
    IReadOnlyList<Guid> VoucherIds) : IRequest<List<RestorePayloadDto>>, ICompanyScopedRequest;
