using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync.Policy;

public sealed record UserBranchAccessDto(Guid UserId, IReadOnlyList<Guid> BranchIds);

// ───────────────── Who can see which branches? ─────────────────
public sealed record GetUserBranchAccessQuery(Guid CompanyId) : IRequest<List<UserBranchAccessDto>>, ICompanyScopedRequest;

public sealed class GetUserBranchAccessQueryHandler : IRequestHandler<GetUserBranchAccessQuery, List<UserBranchAccessDto>>
{
    private readonly IApplicationDbContext _db;
    public GetUserBranchAccessQueryHandler(IApplicationDbContext db) { _db = db; }

    public async Task<List<UserBranchAccessDto>> Handle(GetUserBranchAccessQuery request, CancellationToken ct)
    {
        var rows = await _db.UserBranchAccess.AsNoTracking()
            .Where(a => a.CompanyId == request.CompanyId)
            .Select(a => new { a.UserId, a.BranchId })
            .ToListAsync(ct);
        // Users with no rows are absent from the result, which reads the same as an empty list
        // meaning all branches.
        return rows.GroupBy(r => r.UserId)
            .Select(g => new UserBranchAccessDto(g.Key, g.Select(x => x.BranchId).ToList()))
            .ToList();
    }
}

// ───────────────── Set a user's list (replaces the list within the caller's branches) ─────────────────
public sealed record SetUserBranchAccessCommand(Guid CompanyId, Guid UserId, IReadOnlyList<Guid> BranchIds)
    : IRequest<UserBranchAccessDto>, ICompanyScopedRequest;

public sealed class SetUserBranchAccessCommandValidator : AbstractValidator<SetUserBranchAccessCommand>
{
    public SetUserBranchAccessCommandValidator()
    {
        RuleFor(x => x.UserId).NotEmpty();
        // An EMPTY list is valid — it means "all branches".
        RuleFor(x => x.BranchIds).NotNull();
    }
}

public sealed class SetUserBranchAccessCommandHandler : IRequestHandler<SetUserBranchAccessCommand, UserBranchAccessDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _user;
    public SetUserBranchAccessCommandHandler(IApplicationDbContext db, ICurrentUserService user) { _db = db; _user = user; }

    public async Task<UserBranchAccessDto> Handle(SetUserBranchAccessCommand request, CancellationToken ct)
    {
        // The user lookup is not filtered by company.
        var userExists = await _db.Users.AnyAsync(u => u.Id == request.UserId, ct);
        if (!userExists) throw new NotFoundException("User", request.UserId);

        // Duplicates are dropped so the count check below compares distinct ids, and the returned
        // list has no repeats.
        var wanted = request.BranchIds.Distinct().ToList();
        var branches = await _db.Branches
            .Where(b => b.CompanyId == request.CompanyId && wanted.Contains(b.Id))
            .Select(b => b.Id)
            .ToListAsync(ct);
        // Counts match only when every distinct requested id is a branch of this company; the
        // first missing one is reported, e.g. 3 wanted and 2 found reports the third.
        if (branches.Count != wanted.Count)
            throw new NotFoundException("Branch", wanted.Except(branches).First());

        // The guard: can I give them these? Only if I can see all of them myself.
        var mine = await BranchScope.AllowedAsync(_db, _user, request.CompanyId, ct);
        // A non-null scope means the caller is restricted; such a caller may not set an empty
        // list, since empty grants every branch.
        if (mine is not null && (wanted.Count == 0 || wanted.Any(b => !mine.Contains(b))))
            throw new ForbiddenException("You can only give access to branches you have access to.", null);

        var existing = await _db.UserBranchAccess
            .Where(a => a.CompanyId == request.CompanyId && a.UserId == request.UserId)
            .ToListAsync(ct);
        // Rows in the caller's scope for branches no longer wanted are removed and only missing
        // ones are added, so unchanged grants keep their rows.
        foreach (var stale in existing.Where(a => (mine is null || mine.Contains(a.BranchId)) && !wanted.Contains(a.BranchId))) _db.UserBranchAccess.Remove(stale);
        foreach (var branch in wanted.Where(b => existing.All(a => a.BranchId != b)))
            _db.UserBranchAccess.Add(UserBranchAccess.Create(request.CompanyId, request.UserId, branch));

        // Removals and additions are saved together in one call.
        await _db.SaveChangesAsync(ct);
        // The user's full list, with the grants outside the caller's scope it kept.
        return new UserBranchAccessDto(request.UserId,
            existing.Where(a => mine is not null && !mine.Contains(a.BranchId)).Select(a => a.BranchId).Concat(wanted).ToList());
    }
}
