using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.BranchSync.Commands;

/// <summary>Pulls a branch's locally-entered vouchers down to the hub.</summary>
public record ConsolidateBranchVouchersCommand(Guid CompanyId, Guid BranchId)
    : IRequest<BranchConsolidationSummaryDto>, ICompanyScopedRequest;
