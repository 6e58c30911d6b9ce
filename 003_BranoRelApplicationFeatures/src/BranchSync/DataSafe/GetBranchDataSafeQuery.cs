using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Dtos;
using MediatR;

namespace BranoRel.Application.Features.BranchSync.DataSafe;

/// <summary>Where the branch's Data Safe stands.</summary>
public record GetBranchDataSafeQuery(Guid CompanyId, Guid BranchId)
    : IRequest<BranchDataSafeStatusDto>, ICompanyScopedRequest;
