/*
 * Serves the requests behind automated Tally export profiles: listing a company's profiles,
 * creating or editing one, acting on one (run, resend, delete), and giving a branch device the
 * enabled profiles it runs. Every handler here filters TallyExportProfiles by CompanyId, so a
 * request reaches only its own company's profiles. The list and save handlers shape their results
 * through TallyExportProfiles.ToDtoAsync, so both return the same shape. The device query first
 * passes BranchCallerGuard and saves, then reads, and takes each profile's due state and targets
 * from the TallyExportProfiles helpers.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.TallyImport.AutoExport;

// ============================================================
//  APP -> List the automated exports, for the Sync Center's page.
// ============================================================
public sealed record GetTallyExportProfilesQuery(Guid CompanyId) : IRequest<List<TallyExportProfileDto>>, ICompanyScopedRequest;

public sealed class GetTallyExportProfilesQueryHandler : IRequestHandler<GetTallyExportProfilesQuery, List<TallyExportProfileDto>>
{
    private readonly IApplicationDbContext _db;
    public GetTallyExportProfilesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<List<TallyExportProfileDto>> Handle(GetTallyExportProfilesQuery request, CancellationToken ct)
    {
        // The rows are only read, so they are loaded untracked and sorted by name for display.
        var rows = await _db.TallyExportProfiles.AsNoTracking()
            .Where(p => p.CompanyId == request.CompanyId)
            .OrderBy(p => p.Name)
            .ToListAsync(ct);

        var result = new List<TallyExportProfileDto>();
        // Each DTO is awaited in turn rather than in parallel, because ToDtoAsync shares this
        // context and an EF Core context does not support parallel operations.
        foreach (var p in rows) result.Add(await TallyExportProfiles.ToDtoAsync(_db, p, ct));
        return result;
    }
}

// ============================================================
//  APP -> Add or change an automated export.
// ============================================================
public sealed record SaveTallyExportProfileCommand(
    Guid CompanyId,
    Guid? Id,
    SaveTallyExportProfileRequest Data) : IRequest<TallyExportProfileDto>, ICompanyScopedRequest;

public sealed class SaveTallyExportProfileCommandValidator : AbstractValidator<SaveTallyExportProfileCommand>
{
    public SaveTallyExportProfileCommandValidator()
    {
        RuleFor(x => x.Data).NotNull();
        // Length is checked on the untrimmed name; the handler trims it before saving and before
        // the duplicate check.
        RuleFor(x => x.Data.Name).NotEmpty().WithMessage("Give the export a name.").MaximumLength(200);
        RuleFor(x => x.Data.RunnerBranchId).NotEmpty().WithMessage("Choose the branch whose Sync Center loads the data into Tally.");
        // The bounds are inclusive: 5 and 1440 pass, while 4 and 1441 fail.
        RuleFor(x => x.Data.IntervalMinutes).InclusiveBetween(5, 1440).WithMessage("Run every 5 minutes to once a day (1440 minutes).");
        RuleFor(x => x.Data.TallyCompanyName).MaximumLength(300);
    }
}

public sealed class SaveTallyExportProfileCommandHandler : IRequestHandler<SaveTallyExportProfileCommand, TallyExportProfileDto>
{
    private readonly IApplicationDbContext _db;
    public SaveTallyExportProfileCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<TallyExportProfileDto> Handle(SaveTallyExportProfileCommand request, CancellationToken ct)
    {
        var d = request.Data;

        // Every branch it names must be an active branch of this company.
        var activeBranches = await _db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == request.CompanyId && b.IsActive)
            .Select(b => b.Id)
            .ToListAsync(ct);

        // Branch ownership needs a database read, so it is checked here rather than in the
        // validator.
        if (!activeBranches.Contains(d.RunnerBranchId))
            throw new FluentValidation.ValidationException("The branch chosen to run the export is not an active branch of this company.");

        // A null list is treated as empty, and repeats are dropped before the check and the save,
        // so [A, A, B] is stored as [A, B].
        var chosen = (d.BranchIds ?? []).Distinct().ToList();
        if (chosen.Any(b => !activeBranches.Contains(b)))
            throw new FluentValidation.ValidationException("One of the chosen branches is not an active branch of this company.");

        var name = d.Name.Trim();
        // Uses the trimmed name, so " Daily" clashes with "Daily". When editing, the profile's own
        // row is left out, so it can keep its current name.
        var dupe = await _db.TallyExportProfiles.AnyAsync(p => p.CompanyId == request.CompanyId && p.Name == name && p.Id != (request.Id ?? Guid.Empty), ct);
        if (dupe)
            throw new FluentValidation.ValidationException($"An export named \"{name}\" already exists.");

        TallyExportProfile profile;
        // The lookup matches both id and company, so an id from another company gives NotFound
        // rather than an edit.
        if (request.Id is { } id)
        {
            profile = await _db.TallyExportProfiles.FirstOrDefaultAsync(p => p.Id == id && p.CompanyId == request.CompanyId, ct)
                      ?? throw new NotFoundException(nameof(TallyExportProfile), id);
        }
        else
        {
            // The constructor only takes the company and name. Update below sets every field, for
            // new and existing profiles alike.
            profile = new TallyExportProfile(request.CompanyId, name);
            _db.TallyExportProfiles.Add(profile);
        }

        // The branch list is stored as JSON text built from the deduplicated list.
        profile.Update(
            name, d.IsEnabled, d.RunnerBranchId,
            System.Text.Json.JsonSerializer.Serialize(chosen),
            d.PerBranch, d.TallyCompanyName, d.WithInventory, d.IncludeMasters, d.FromDate, d.IntervalMinutes);

        await _db.SaveChangesAsync(ct);
        // The DTO is built after the save, so it reflects what was stored.
        return await TallyExportProfiles.ToDtoAsync(_db, profile, ct);
    }
}

// ============================================================
//  APP -> Ask for a run now, put the whole export again, or remove it.
// ============================================================
public sealed record TallyExportProfileActionCommand(
    Guid CompanyId,
    Guid Id,
    string Action) : IRequest<bool>, ICompanyScopedRequest;

public sealed class TallyExportProfileActionCommandHandler : IRequestHandler<TallyExportProfileActionCommand, bool>
{
    private readonly IApplicationDbContext _db;
    public TallyExportProfileActionCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<bool> Handle(TallyExportProfileActionCommand request, CancellationToken ct)
    {
        var profile = await _db.TallyExportProfiles.FirstOrDefaultAsync(x => x.Id == request.Id && x.CompanyId == request.CompanyId, ct)
                      ?? throw new NotFoundException(nameof(TallyExportProfile), request.Id);

        // The action is trimmed and lower-cased, so " Run " matches "run". A null action falls
        // through to the error.
        switch (request.Action?.Trim().ToLowerInvariant())
        {
            case "run":
                profile.RequestRun();
                break;
            case "resend":
                // For resend, progress is reset first and then a run is requested.
                profile.ResetProgress();
                profile.RequestRun();
                break;
            case "delete":
                _db.TallyExportProfiles.Remove(profile);
                break;
            default:
                // Throws before SaveChangesAsync, so an unknown action changes nothing.
                throw new FluentValidation.ValidationException("Unknown action - use run, resend or delete.");
        }

        await _db.SaveChangesAsync(ct);
        // When this returns, the result is true. Failures come back as exceptions instead.
        return true;
    }
}

// ============================================================
//  DEVICE -> The Sync Center fetches the enabled exports it runs, with
//            their schedule, last result and targets.
// ============================================================
public sealed record GetDeviceTallyExportsQuery(Guid CompanyId, Guid BranchId) : IRequest<List<DeviceTallyExportDto>>;

public sealed class GetDeviceTallyExportsQueryHandler : IRequestHandler<GetDeviceTallyExportsQuery, List<DeviceTallyExportDto>>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;

    public GetDeviceTallyExportsQueryHandler(IApplicationDbContext db, ICurrentUserService user)
    {
        _db = db;
        _user = user;
    }

    public async Task<List<DeviceTallyExportDto>> Handle(GetDeviceTallyExportsQuery request, CancellationToken ct)
    {
        // Checks that the caller may act for this branch of this company. The save right after
        // stores any changes the guard staged on the context.
        await BranchCallerGuard.EnsureAsync(_db, _user, request.CompanyId, request.BranchId, ct);
        await _db.SaveChangesAsync(ct);

        // One timestamp is taken for the whole call, so every profile is judged due against the
        // same moment.
        var now = DateTimeOffset.UtcNow;

        // Only enabled profiles whose runner is this branch are returned. Disabled profiles and
        // those run by other branches are left out.
        var rows = await _db.TallyExportProfiles.AsNoTracking()
            .Where(p => p.CompanyId == request.CompanyId
                        && p.RunnerBranchId == request.BranchId
                        && p.IsEnabled)
            .OrderBy(p => p.Name)
            .ToListAsync(ct);

        var result = new List<DeviceTallyExportDto>();
        // The targets for each profile are awaited in turn, since every lookup uses the same
        // context.
        foreach (var p in rows)
            result.Add(new DeviceTallyExportDto(
                p.Id,
                p.Name,
                p.IntervalMinutes,
                TallyExportProfiles.Due(p, now),
                p.RunRequested,
                p.LastRunAtUtc,
                p.LastRunOk,
                p.LastMessage,
                await TallyExportProfiles.TargetsAsync(_db, p, ct)));

        return result;
    }
}
