using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.RouteCollections;

/// <summary>Record one back-office receipt from a driver, cash-out of many, and clear the bills it pays off.</summary>
public record CreateRouteCollectionCommand(Guid CompanyId, CreateRouteCollectionRequest Request) : IRequest<RouteCollectionDto>, ICompanyScopedRequest;

/// <summary>
/// Runs before the handler: a receipt failing any rule here is rejected whole, so no partial
/// posting of a bad receipt.
/// </summary>
public class CreateRouteCollectionCommandValidator : AbstractValidator<CreateRouteCollectionCommand>
{
    public CreateRouteCollectionCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Request).NotNull();

        RuleFor(x => x.Request.CollectorName)
            .NotEmpty().WithMessage("Enter who collected the money (line manager).").MaximumLength(100);
        RuleFor(x => x.Request.CollectorPhone).MaximumLength(20);
        RuleFor(x => x.Request.Remarks).MaximumLength(500);

        RuleFor(x => x.Request.CashLedgerId).NotEmpty().WithMessage("Choose the cash ledger the money goes into.");
        RuleFor(x => x.Request.IdempotencyKey).NotEmpty();

        RuleFor(x => x.Request.Entries).NotEmpty().WithMessage("Tick at least one customer who paid.");
        // One line per paying customer; duplicates are rejected, not merged. A null list skips
        // this check and is reported by the NotEmpty rule above.
        RuleFor(x => x.Request.Entries)
            .Must(e => e is null || e.Select(x => x.LedgerId).Distinct().Count() == e.Count)
            .WithMessage("A customer appears twice - put their whole payment on one line.");
        // Caps a receipt at 500 lines; 501 fails even if every line is valid.
        RuleFor(x => x.Request.Entries)
            .Must(e => e is null || e.Count <= 500)
            .WithMessage("At most 500 customers on one line receipt.");

        RuleForEach(x => x.Request.Entries).ChildRules(e =>
        {
            e.RuleFor(x => x.LedgerId).NotEmpty();
            e.RuleFor(x => x.Amount).GreaterThan(0).WithMessage("Each amount collected must be more than zero.")
                .LessThanOrEqualTo(999_999_999m)
                .Must(a => decimal.Round(a, 2) == a).WithMessage("Amounts can have at most two decimals (paise).");
            e.RuleFor(x => x.Note).MaximumLength(200);
        });
    }
}

public class CreateRouteCollectionCommandHandler : IRequestHandler<CreateRouteCollectionCommand, RouteCollectionDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;

    public CreateRouteCollectionCommandHandler(IApplicationDbContext db, ISender sender)
    {
        _db = db;
        _sender = sender;
    }
}
