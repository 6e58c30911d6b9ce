/*
 * Declares a company-scoped MediatR query that takes a company and branch id and returns a list of
 * restore-check records for that branch.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.RestoreCheck;

public record GetBranchRestoreChecksQuery(Guid CompanyId, Guid BranchId)
    : IRequest<List<BranchRestoreCheckDto>>, ICompanyScopedRequest;
