/*
 * Lists one company's vehicles, optionally only the active ones, ordered by registration number,
 * each with its default driver's name and a tracking URL. The handler loads the vehicles, then
 * collects the distinct default driver ids. It fetches those drivers' names in a single query into
 * an id-to-name map, and ToDto uses that map to pair each vehicle with its driver's name.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Dispatch;

public record GetVehiclesQuery(Guid CompanyId, bool ActiveOnly = false)
    : IRequest<IReadOnlyList<VehicleDto>>, ICompanyScopedRequest;

public class GetVehiclesQueryHandler : IRequestHandler<GetVehiclesQuery, IReadOnlyList<VehicleDto>>
{
    private readonly IApplicationDbContext _db;

    public GetVehiclesQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<VehicleDto>> Handle(GetVehiclesQuery request, CancellationToken ct)
    {
        var rows = await _db.Vehicles.AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && (!request.ActiveOnly || v.IsActive))
            .ToListAsync(ct);

        // Resolve each vehicle's default driver name in one round-trip.
        var driverIds = rows.Where(v => v.DefaultDriverId.HasValue)
                            .Select(v => v.DefaultDriverId!.Value)
                            .Distinct()
                            .ToList();
        // When no vehicle has a default driver, the second query is skipped and an empty map
        // stands in. Names are looked up by id alone, without a company filter.
        var drivers = driverIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.Drivers.AsNoTracking()
                .Where(d => driverIds.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id, d => d.Name, ct);

        // Ordinal comparison puts uppercase before lowercase, so "AB1" comes before "ab1".
        return rows.OrderBy(v => v.RegistrationNumber, StringComparer.Ordinal)
            .Select(v => ToDto(v, drivers))
            .ToList();
    }

    /// <summary>
    /// A vehicle whose driver id is absent from the map, because the driver query did not return
    /// that row, keeps its DefaultDriverId but gets a null name.
    /// </summary>
    internal static VehicleDto ToDto(Vehicle v, IReadOnlyDictionary<Guid, string> driverNames) => new(
        v.Id, v.RegistrationNumber, v.VehicleType,
        v.DefaultDriverId, v.DefaultDriverId is { } dr && driverNames.TryGetValue(dr, out var name) ? name : null,
        v.IsActive, v.GpsEnabled, v.GpsDeviceId, v.GpsProvider, v.TrackingUrlTemplate,
        VehicleTracking.BuildUrl(v));
}
