/*
 * Declares a MediatR request that carries a company id, a memorandum voucher id and a target
 * voucher type id and is answered with a VoucherDto, and a FluentValidation validator for that
 * request.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Vouchers.Commands;

/// <summary>
/// Command to regularize a Memorandum Voucher into a real Voucher.
/// </summary>
public record RegularizeMemorandumVoucherCommand(
    Guid CompanyId,
    Guid MemorandumVoucherId,
    Guid TargetVoucherTypeId
) : IRequest<VoucherDto>, ICompanyScopedRequest;

public class RegularizeMemorandumVoucherCommandValidator : AbstractValidator<RegularizeMemorandumVoucherCommand>
{
    public RegularizeMemorandumVoucherCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, so each of the three ids must be set.
        RuleFor(x => x.CompanyId)
            .NotEmpty();

        RuleFor(x => x.MemorandumVoucherId)
            .NotEmpty();

        RuleFor(x => x.TargetVoucherTypeId)
            .NotEmpty();
    }
}
