/*
 * Defines the MediatR requests that list, create and update a company's supplier schemes, each
 * carrying the company id. Create and update both pass the entered input to the same input
 * validator, so the saving rules live in one place.
 */
using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.SupplierSchemes;

// ─── List ────────────────────────────────────────────────────────────────────

public sealed record ListSupplierSchemesQuery(Guid CompanyId)
    : IRequest<IReadOnlyList<SupplierSchemeDto>>, ICompanyScopedRequest;

// ─── Create ──────────────────────────────────────────────────────────────────

public sealed record CreateSupplierSchemeCommand(Guid CompanyId, SaveSupplierSchemeInput Input)
    : IRequest<SupplierSchemeDto>, ICompanyScopedRequest;

public sealed class CreateSupplierSchemeCommandValidator : AbstractValidator<CreateSupplierSchemeCommand>
{
    public CreateSupplierSchemeCommandValidator()
    {
        // A null input fails NotNull, and the nested input rules run only when an input is
        // present.
        RuleFor(x => x.Input).NotNull().SetValidator(new SaveSupplierSchemeInputValidator());
    }
}

// ─── Update ──────────────────────────────────────────────────────────────────

public sealed record UpdateSupplierSchemeCommand(Guid CompanyId, Guid Id, SaveSupplierSchemeInput Input)
    : IRequest<SupplierSchemeDto>, ICompanyScopedRequest;

public sealed class UpdateSupplierSchemeCommandValidator : AbstractValidator<UpdateSupplierSchemeCommand>
{
    public UpdateSupplierSchemeCommandValidator()
    {
        // Only the input is checked here. The scheme Id gets no rule, so an empty Guid passes
        // validation.
        RuleFor(x => x.Input).NotNull().SetValidator(new SaveSupplierSchemeInputValidator());
    }
}
