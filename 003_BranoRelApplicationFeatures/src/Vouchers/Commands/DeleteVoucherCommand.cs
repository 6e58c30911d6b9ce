/*
 * Defines the request to delete one voucher of a company, with a validator that only requires both
 * ids to be non-empty GUIDs.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;
using FluentValidation;

namespace BranoRel.Application.Features.Vouchers.Commands;

public record DeleteVoucherCommand(Guid CompanyId, Guid VoucherId)
    : IRequest, ICompanyScopedRequest;

public class DeleteVoucherCommandValidator : AbstractValidator<DeleteVoucherCommand>
{
    public DeleteVoucherCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.VoucherId).NotEmpty();
    }
}
