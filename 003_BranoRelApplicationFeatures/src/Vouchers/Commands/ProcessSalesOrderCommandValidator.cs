/*
 * Rejects a sales-order processing request whose company or sales order id is Guid.Empty.
 */
using FluentValidation;

namespace BranoRel.Application.Features.Vouchers.Commands;

public class ProcessSalesOrderCommandValidator : AbstractValidator<ProcessSalesOrderCommand>
{
    public ProcessSalesOrderCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        // TargetVoucherTypeId has no rule, so null or any value passes.
        RuleFor(x => x.SalesOrderVoucherId).NotEmpty();
    }
}
