/*
 * MediatR request carrying a voucher identifier, answered with one party order's detail DTO.
 */
using BranoRel.Application.Features.PartyPortal.Dtos;
using MediatR;

namespace BranoRel.Application.Features.PartyPortal.Queries;

public record GetPartyOrderByIdQuery(Guid VoucherId) : IRequest<PartyOrderDetailDto>;
