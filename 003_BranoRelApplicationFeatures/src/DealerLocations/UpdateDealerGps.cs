using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.DealerLocations;

/// <summary>
/// Sets a dealer's GPS pin to explicit coordinates — the correction path when a pin
/// lands in the wrong place. The coordinates and accuracy come from the request and
/// are stamped with the current user and time. Tenant-scoped: rows of another
/// company look identical to missing ones.
/// </summary>
public record UpdateDealerGpsCommand(
    Guid CompanyId,
    Guid LedgerId,
    UpdateDealerGpsRequest Request) : IRequest<DealerLocationDto>, ICompanyScopedRequest;

public class UpdateDealerGpsCommandHandler : IRequestHandler<UpdateDealerGpsCommand, DealerLocationDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;
    private readonly IDateTimeProvider _clock;

    public UpdateDealerGpsCommandHandler(
        IApplicationDbContext db, ICurrentUserService user, IDateTimeProvider clock)
    {
        _db = db;
        _user = user;
        _clock = clock;
    }

    public async Task<DealerLocationDto> Handle(UpdateDealerGpsCommand request, CancellationToken ct)
    {
        // Filtering on both id and company means a dealer of another company fails exactly like a
        // missing one, so callers cannot probe other tenants.
        Ledger ledger = await _db.Ledgers.FirstOrDefaultAsync(
            l => l.Id == request.LedgerId && l.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(Ledger), request.LedgerId);

        try
        {
            ledger.SetLocation(
                request.Request.Latitude, request.Request.Longitude,
                request.Request.AccuracyMetres, _user.Email, _clock.UtcNow);
        }
        catch (ArgumentException ex)
        {
            // Every range failure is reported against Latitude; the split drops the " (Parameter
            // ...)" suffix that ArgumentException appends, so only the readable sentence reaches
            // the client.
            throw Bad.Field("Latitude", ex.Message.Split(" (Parameter", StringSplitOptions.None)[0]);
        }

        // Saved before the map query runs, because that query reads the database rather than this
        // tracked entity.
        await _db.SaveChangesAsync(ct);

        // Echo the dealer back in shape — map queries are AsNoTracking.
        var map = await new GetDealerMapQueryHandler(_db)
            .Handle(new GetDealerMapQuery(request.CompanyId, null, null, null, false, true), ct);
        // The fallback builds the row from the entity with a null route name, in case the map
        // filters leave this dealer out.
        return map.Dealers.FirstOrDefault(d => d.LedgerId == ledger.Id) // gps set ⇒ still located
            ?? new DealerLocationDto(
                ledger.Id, ledger.Name, ledger.Address, ledger.PinCode, ledger.PhoneNumber,
                ledger.RouteId, null, ledger.AssignedExecutiveId, ledger.AssignedExecutive,
                ledger.Latitude, ledger.Longitude, ledger.GpsAccuracyMetres,
                ledger.GpsUpdatedAtUtc, ledger.GpsUpdatedBy, ledger.IsActive);
    }
}
