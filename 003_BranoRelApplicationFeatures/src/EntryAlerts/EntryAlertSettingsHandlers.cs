/*
 * Reads and writes a company's entry-alert settings as MediatR requests. Both handlers look up the
 * company by id and throw NotFoundException when it does not exist. The setter cleans the input,
 * writes the purchase-rate pair and the full JSON to the company, and saves. It then returns
 * settings rebuilt through For.
 */
using System.Text.Json;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.EntryAlerts;

public sealed record GetEntryAlertSettingsQuery(Guid CompanyId) : IRequest<EntryAlertSettings>, ICompanyScopedRequest;

public sealed class GetEntryAlertSettingsQueryHandler : IRequestHandler<GetEntryAlertSettingsQuery, EntryAlertSettings>
{
    private readonly IApplicationDbContext _db;
    public GetEntryAlertSettingsQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<EntryAlertSettings> Handle(GetEntryAlertSettingsQuery request, CancellationToken ct)
    {
        // The read is untracked because nothing is changed.
        var c = await _db.Companies.AsNoTracking().FirstOrDefaultAsync(x => x.Id == request.CompanyId, ct)
            ?? throw new NotFoundException("Company", request.CompanyId);
        return EntryAlertSettings.For(c);
    }
}

public sealed record SetEntryAlertSettingsCommand(Guid CompanyId, EntryAlertSettings Settings)
    : IRequest<EntryAlertSettings>, ICompanyScopedRequest;

public sealed class SetEntryAlertSettingsCommandHandler : IRequestHandler<SetEntryAlertSettingsCommand, EntryAlertSettings>
{
    private readonly IApplicationDbContext _db;
    public SetEntryAlertSettingsCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<EntryAlertSettings> Handle(SetEntryAlertSettingsCommand request, CancellationToken ct)
    {
        // The load is tracked, so SaveChangesAsync persists the two setter calls below.
        var c = await _db.Companies.FirstOrDefaultAsync(x => x.Id == request.CompanyId, ct)
            ?? throw new NotFoundException("Company", request.CompanyId);
        // A null payload is stored as cleaned defaults.
        var s = (request.Settings ?? new EntryAlertSettings()).Clean();
        c.ConfigurePurchaseRateAlert(s.PurchaseRateChange, s.PurchaseRateChangePercent);
        c.SetEntryAlerts(JsonSerializer.Serialize(s, EntryAlertSettings.Json));
        await _db.SaveChangesAsync(ct);
        // The reply is rebuilt from the entity rather than echoing s, so it matches what For
        // returns on later reads.
        return EntryAlertSettings.For(c);
    }
}
