/*
 * MediatR request for a single voucher, by id, answered with a VoucherDto.
 */
using BranoRel.Application.Features.Vouchers.Dtos;
using MediatR;

namespace BranoRel.Application.Features.PartyPortal.Queries;

public record GetPartyVoucherByIdQuery(Guid VoucherId) : IRequest<VoucherDto>;
