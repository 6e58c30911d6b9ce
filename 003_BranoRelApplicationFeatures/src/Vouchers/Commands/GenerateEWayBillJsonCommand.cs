/*
 * Declares the request for an e-Way Bill DTO for one voucher of one company, carrying the
 * transport details.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Commands;

public record GenerateEWayBillJsonCommand(Guid CompanyId, Guid VoucherId, EWayBillTransportDetails Transport) : IRequest<EWayBillDto>, ICompanyScopedRequest;
