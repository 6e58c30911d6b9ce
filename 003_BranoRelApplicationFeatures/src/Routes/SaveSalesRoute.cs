/*
 * Validates and saves one company sales route, then returns it as a dto. The validator checks
 * presence and lengths. The handler normalizes name and code, rejects duplicates and salesman or
 * vehicle ids outside the company, and only then loads or creates the route. Both paths go through
 * the same Update call and one SaveChangesAsync. The response is rebuilt with the route list's
 * ToDto, using the salesman name, vehicle registration and active customer count.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Routes;

/// <summary>
/// Create or update a company's beat / route. RouteId null creates, otherwise the route is
/// updated. The name (and code, when set) must be unique within the company.
/// </summary>
public record SaveSalesRouteCommand(Guid CompanyId, Guid? RouteId, SaveSalesRouteRequest Route) : IRequest<SalesRouteDto>, ICompanyScopedRequest;

public class SaveSalesRouteCommandValidator : AbstractValidator<SaveSalesRouteCommand>
{
    public SaveSalesRouteCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Route).NotNull();

        // Nested rules run only when Route is present, so a null Route gives one NotNull error
        // instead of failing on Route.Name.
        When(x => x.Route is not null, () =>
        {
            RuleFor(x => x.Route.Name).NotEmpty().WithMessage("Enter the route name.").MaximumLength(100);
            RuleFor(x => x.Route.Code).MaximumLength(20);
            RuleFor(x => x.Route.Area).MaximumLength(200);
            RuleFor(x => x.Route.Remarks).MaximumLength(500);
            // Both bounds are inclusive, so 0 and 100000 pass.
            RuleFor(x => x.Route.SortOrder).InclusiveBetween(0, 100_000);
        });
    }
}

public class SaveSalesRouteCommandHandler : IRequestHandler<SaveSalesRouteCommand, SalesRouteDto>
{
    private readonly IApplicationDbContext _db;
    public SaveSalesRouteCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<SalesRouteDto> Handle(SaveSalesRouteCommand request, CancellationToken ct)
    {
        var r = request.Route;
        // Relies on the validator having rejected a null Route or empty Name before this point.
        var name = r.Name.Trim();
        // Blank codes become null and skip the code check; " ab1 " becomes "AB1", which is then
        // compared exactly.
        var code = string.IsNullOrWhiteSpace(r.Code) ? null : r.Code.Trim().ToUpperInvariant();

        // Name uniqueness (case-insensitive) within the company.
        if (await _db.SalesRoutes.AnyAsync(x => x.CompanyId == request.CompanyId && x.Id != request.RouteId
                && x.Name.ToLower() == name.ToLower(), ct))
        {
            // On create RouteId is null, so the name is compared against every route of the
            // company; on update the route itself is excluded.
            throw new ConflictException($"A route named {name} already exists.");
        }
        // As with the name, an update that keeps the route's own code is not a conflict.
        if (code is not null && await _db.SalesRoutes.AnyAsync(x => x.CompanyId == request.CompanyId && x.Id != request.RouteId
                && x.Code == code, ct))
        {
            throw new ConflictException($"The route code {code} is already used by another route.");
        }

        // Validate optional lookup references against this company; null or an empty Guid
        // both mean "no salesman/vehicle yet".
        Guid? salesmanId = r.SalesmanId is { } sid && sid != Guid.Empty ? sid : null;
        if (salesmanId.HasValue &&
            !await _db.Salesmen.AnyAsync(s => s.Id == salesmanId && s.CompanyId == request.CompanyId, ct))
        {
            throw new NotFoundException("Salesman", salesmanId.Value);
        }
        Guid? vehicleId = r.DefaultVehicleId is { } vid && vid != Guid.Empty ? vid : null;
        if (vehicleId.HasValue &&
            !await _db.Vehicles.AnyAsync(v => v.Id == vehicleId && v.CompanyId == request.CompanyId, ct))
        {
            throw new NotFoundException("Vehicle", vehicleId.Value);
        }

        SalesRoute route;
        // The route is looked up only within the request's company; a missing id throws only after
        // the uniqueness and reference checks have passed.
        if (request.RouteId is { } id)
        {
            route = await _db.SalesRoutes.FirstOrDefaultAsync(x => x.Id == id && x.CompanyId == request.CompanyId, ct)
                    ?? throw new NotFoundException(nameof(SalesRoute), id);
        }
        else
        {
            // Update below sets the name again and applies every field on both the create and the
            // update path.
            route = new SalesRoute(request.CompanyId, name);
            _db.SalesRoutes.Add(route);
        }

        route.Update(name, code, r.Area, r.VisitDays, salesmanId, vehicleId, r.SortOrder, r.Remarks, r.IsActive);
        await _db.SaveChangesAsync(ct);

        // Compose the response dto with the same mapping as the route list.
        var salesmen = salesmanId.HasValue
            ? await _db.Salesmen.AsNoTracking().Where(s => s.Id == salesmanId).ToDictionaryAsync(s => s.Id, s => s.Name, ct)
            : new Dictionary<Guid, string>();
        var vehicles = vehicleId.HasValue
            ? await _db.Vehicles.AsNoTracking().Where(v => v.Id == vehicleId).ToDictionaryAsync(v => v.Id, v => v.RegistrationNumber, ct)
            : new Dictionary<Guid, string>();
        // Counts only active ledgers of this company that are assigned to the route.
        var customerCount = await _db.Ledgers.CountAsync(l => l.CompanyId == request.CompanyId && l.IsActive && l.RouteId == route.Id, ct);
        // Each lookup holds at most one entry and is empty when no salesman or vehicle is set.
        return GetSalesRoutesQueryHandler.ToDto(route, salesmen, vehicles, customerCount);
    }
}
