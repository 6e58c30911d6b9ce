/*
 * Query record that asks for one company's branches, answered with a read-only list, and marked as
 * company-scoped.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Branches.Dtos;
using BranoRel.Domain.Entities.MultiBranch;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Branches.Queries;

public record GetBranchesQuery(Guid CompanyId)
    : IRequest<IReadOnlyList<BranchDto>>,
      ICompanyScopedRequest;
