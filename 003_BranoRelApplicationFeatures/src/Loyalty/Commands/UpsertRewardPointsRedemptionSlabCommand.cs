/*
 * Declares the company-scoped request for upserting a redemption slab, carrying a minimum points
 * threshold, rupees per point and an optional Id.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Loyalty.Dtos;
using BranoRel.Domain.Entities.Loyalty;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Loyalty.Commands;

public record UpsertRewardPointsRedemptionSlabCommand(Guid CompanyId, Guid? Id, int MinPoints, decimal RupeesPerPoint)
    : IRequest<RewardPointsRedemptionSlabDto>, ICompanyScopedRequest;
