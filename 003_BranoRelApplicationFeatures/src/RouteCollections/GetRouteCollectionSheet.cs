using BranoRel.Application.Common.Interfaces;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.RouteCollections;

/// The route collection sheet for a day, chosen by route, load sheet or a
/// single party (ledger).
public record GetRouteCollectionSheetQuery(
    Guid CompanyId,
    Guid? RouteId,
    Guid? LoadSheetId,
    DateOnly? Date,
    bool IncludeSettled = false,
    Guid? LedgerId = null) : IRequest<RouteCollectionSheetDto>, ICompanyScopedRequest;

public class GetRouteCollectionSheetQueryValidator : AbstractValidator<GetRouteCollectionSheetQuery>
{
    public GetRouteCollectionSheetQueryValidator()
    {
        // NotEmpty rejects Guid.Empty, so a default company id fails.
        RuleFor(x => x.CompanyId).NotEmpty();
        // Any one of the three is enough, and more than one may be set. Date and IncludeSettled
        // are not checked, so a request with only a date passes the company rule but fails here.
        RuleFor(x => x)
            .Must(x => x.RouteId.HasValue || x.LoadSheetId.HasValue || x.LedgerId.HasValue)
            .WithMessage("Choose a route, a load sheet or a party.");
    }
}
