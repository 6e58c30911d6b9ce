/*
 * Declares the company-scoped request for the master download packages that are pending for one
 * branch, answered with a list of download package DTOs.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Application.Features.MasterDistribution.Dtos;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MasterDistribution.Queries;

public record GetBranchPendingPackagesQuery(Guid CompanyId, Guid BranchId) :
    IRequest<List<BranchMasterDownloadPackageDto>>,
    ICompanyScopedRequest;
