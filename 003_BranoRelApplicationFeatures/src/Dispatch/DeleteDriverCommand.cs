using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Dispatch;

// Remove a driver from the list. Any vehicle that defaulted to this driver is freed so no vehicle ends up
// pointing at a name that no longer exists.
public record DeleteDriverCommand(Guid CompanyId, Guid DriverId) : IRequest, ICompanyScopedRequest;

/// <summary>
/// Soft-deletes a driver within the caller's company and clears that driver as default on the
/// company's vehicles.
/// </summary>
public class DeleteDriverCommandHandler : IRequestHandler<DeleteDriverCommand>
{
    private readonly IApplicationDbContext _db;

    public DeleteDriverCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task Handle(DeleteDriverCommand request, CancellationToken ct)
    {
        var row = await _db.Drivers.FirstOrDefaultAsync(d => d.Id == request.DriverId && d.CompanyId == request.CompanyId, ct)
                  ?? throw new NotFoundException(nameof(Driver), request.DriverId);

        // Every other vehicle field is passed back unchanged, so only the default driver becomes
        // null.
        foreach (var v in await _db.Vehicles.Where(v => v.CompanyId == request.CompanyId && v.DefaultDriverId == row.Id).ToListAsync(ct))
            v.Update(v.RegistrationNumber, v.VehicleType, null, v.IsActive, v.GpsEnabled, v.GpsDeviceId,
                v.GpsProvider, v.TrackingUrlTemplate);

        // The row is flagged as deleted instead of removed; the vehicle changes and the flag are
        // saved together in one SaveChangesAsync call.
        row.IsDeleted = true;
        row.DeletedAtUtc = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
    }
}
