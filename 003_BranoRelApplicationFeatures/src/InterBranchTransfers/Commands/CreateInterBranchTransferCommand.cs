/*
 * Defines the MediatR request for moving stock lines from one branch of a company to another,
 * which returns an InterBranchTransferDto, along with the FluentValidation rules for that request.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.InterBranchTransfers.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.InterBranchTransfers.Commands;

public record CreateInterBranchTransferCommand(
    Guid CompanyId,
    Guid SourceBranchId,
    Guid DestinationBranchId,
    Guid RequestedByUserId,
    List<TransferItemInput> Items,
    string? Notes = null) : IRequest<InterBranchTransferDto>, ICompanyScopedRequest;

public class CreateInterBranchTransferCommandValidator : AbstractValidator<CreateInterBranchTransferCommand>
{
    public CreateInterBranchTransferCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.SourceBranchId).NotEmpty();
        // The comparison is against the same command's SourceBranchId, so a transfer from a branch
        // back to itself is rejected.
        RuleFor(x => x.DestinationBranchId).NotEmpty().NotEqual(x => x.SourceBranchId)
            .WithMessage("Source and destination branch cannot be the same.");
        // A null or empty list fails here, while the per-item rules below then find no items to
        // check.
        RuleFor(x => x.Items).NotEmpty().WithMessage("Add at least one item to transfer.");
        RuleForEach(x => x.Items).ChildRules(i =>
        {
            i.RuleFor(l => l.StockItemId).NotEmpty();
            i.RuleFor(l => l.RequestedQuantity).GreaterThan(0).WithMessage("Quantity must be more than zero.");
            // A rate of zero passes; only negative rates fail.
            i.RuleFor(l => l.Rate).GreaterThanOrEqualTo(0);
        });
        RuleFor(x => x.Notes).MaximumLength(1000);
    }
}
