/*
 * Creates or updates a company's dispatch location. It trims and requires the name, rejects a
 * case-insensitive duplicate name within the company, and checks that any linked route belongs to
 * the same company. It then loads the existing entity or constructs a new one, applies the values
 * through the entity's Update method, saves, and maps the result together with the company's route
 * names. Argument errors from the domain are turned into field validation errors.
 */
using BranoRel.Shared.Exceptions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.DealerLocations;

public record SaveDispatchLocationRequest(
    string Name,
    string Kind,
    string? Address,
    decimal? Latitude,
    decimal? Longitude,
    Guid? RouteId,
    string? Remarks,
    bool IsActive = true);

public record UpdateDealerGpsRequest(
    decimal Latitude,
    decimal Longitude,
    int? AccuracyMetres);

internal static class Bad
{
    /// <summary>
    /// Wraps one field and one message in the dictionary shape that ValidationAppException takes.
    /// </summary>
    public static ValidationAppException Field(string field, string message)
        => new(new Dictionary<string, string[]> { [field] = new[] { message } });
}

/// <summary>
/// Creates or updates a dispatch point. Tenant-scoped; names are unique per company.
/// A linked route must belong to the same company, otherwise the request is rejected
/// as a field error on the route.
/// </summary>
public record SaveDispatchLocationCommand(
    Guid CompanyId,
    Guid? LocationId,
    SaveDispatchLocationRequest Request) : IRequest<DispatchLocationDto>, ICompanyScopedRequest;

public class SaveDispatchLocationCommandHandler : IRequestHandler<SaveDispatchLocationCommand, DispatchLocationDto>
{
    private readonly IApplicationDbContext _db;

    public SaveDispatchLocationCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<DispatchLocationDto> Handle(SaveDispatchLocationCommand request, CancellationToken ct)
    {
        SaveDispatchLocationRequest r = request.Request ?? throw Bad.Field("Name", "Location details are required.");
        string name = (r.Name ?? string.Empty).Trim();
        if (name.Length == 0) throw Bad.Field("Name", "Location name is required.");

        // When updating, the location's own id is excluded so it does not clash with itself. When
        // creating, LocationId is null, so every location in the company is compared. For example,
        // " north depot " is trimmed and matches an existing "North Depot".
        if (await _db.DispatchLocations.AnyAsync(
            l => l.CompanyId == request.CompanyId && l.Name.ToLower() == name.ToLower()
                 && l.Id != request.LocationId, ct))
            throw new ConflictException($"A location named {name} already exists.");

        // A null or Guid.Empty route id skips the ownership check.
        if (r.RouteId is { } routeId && routeId != Guid.Empty
            && !await _db.SalesRoutes.AnyAsync(x => x.Id == routeId && x.CompanyId == request.CompanyId, ct))
            throw Bad.Field("RouteId", "The route was not found in this company.");

        DispatchLocation entity;
        if (request.LocationId is { } id)
        {
            // Filtering by company makes another company's location id surface as NotFound.
            entity = await _db.DispatchLocations.FirstOrDefaultAsync(
                l => l.Id == id && l.CompanyId == request.CompanyId, ct)
                ?? throw new NotFoundException(nameof(DispatchLocation), id);
        }
        else
        {
            entity = new DispatchLocation(request.CompanyId, name);
        }

        try
        {
            entity.Update(name, r.Kind, r.Address, r.Latitude, r.Longitude, r.RouteId, r.Remarks, r.IsActive);
        }
        catch (ArgumentException ex)
        {
            // ParamName "name" maps to the Name field, and any other parameter is reported on
            // Latitude. The split drops .NET's appended suffix, so "X (Parameter 'latitude')"
            // becomes "X".
            throw Bad.Field(ex.ParamName == "name" ? "Name" : "Latitude",
                ex.Message.Split(" (Parameter", StringSplitOptions.None)[0]);
        }

        // Only a new entity needs Add, because an existing one is already tracked from the query
        // above.
        if (request.LocationId is null) _db.DispatchLocations.Add(entity);
        await _db.SaveChangesAsync(ct);

        // Builds an id-to-name map of the company's routes for the DTO mapping.
        var routes = await _db.SalesRoutes.AsNoTracking()
            .Where(x => x.CompanyId == request.CompanyId)
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        return GetDispatchLocationsQueryHandler.ToDto(entity, routes);
    }
}
