/*
 * Request for the current party's reward points balance; it carries no fields.
 */
using BranoRel.Application.Features.Loyalty.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Loyalty.Queries;

public record GetPartyRewardPointsBalanceQuery : IRequest<PartyRewardPointsBalanceDto>;
