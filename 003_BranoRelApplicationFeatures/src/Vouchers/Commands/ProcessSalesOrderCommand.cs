using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>
/// Process-Option workflow for a Sales Order voucher, optionally into the given target voucher type.
/// </summary>
public record ProcessSalesOrderCommand(Guid CompanyId, Guid SalesOrderVoucherId, Guid? TargetVoucherTypeId = null)
    : IRequest<ProcessSalesOrderResultDto>, ICompanyScopedRequest;
