/*
 * HQ uses these handlers to let one branch resend its lost vouchers for a limited window.
 * Authorising needs the signed-in user's password again and an active, non-head-office branch. It
 * cancels any authorisation still open for that branch before adding the new one, so all of this
 * is saved together. Cancelling is scoped to company, branch and id together. The shared helpers
 * report a status that accounts for expiry, return the open authorisation or refuse, and pick the
 * newest envelope for each voucher.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BranchSync;

internal static class BranchRecoveryData
{
    /// <summary>
    /// 24 hours: how long an authorisation stays open after HQ issues it.
    /// </summary>
    public static readonly TimeSpan Validity = TimeSpan.FromHours(24);

    public static BranchRecoveryAuthorizationDto ToDto(BranchRecoveryAuthorization a, DateTimeOffset now) => new(
        a.Id, a.BranchId, a.Reason, a.AuthorizedByName, a.AuthorizedAtUtc, a.ExpiresAtUtc,
        EffectiveStatus(a, now), a.IsOpen(now), a.StartedOnDevice, a.StartedAtUtc, a.FinishedAtUtc,
        a.RecoveredVouchers, a.NotRecoveredVouchers, a.ResultSummary);

    /// <summary>
    /// A stored Authorized or InProgress status is reported as Expired once now reaches
    /// ExpiresAtUtc. For example, an authorisation expiring at 10:00 reads Expired at exactly
    /// 10:00. Every other stored status passes through unchanged.
    /// </summary>
    public static string EffectiveStatus(BranchRecoveryAuthorization a, DateTimeOffset now)
        => (a.Status == "Authorized" || a.Status == "InProgress") && now >= a.ExpiresAtUtc ? "Expired" : a.Status;

    /// <summary>
    /// The newest stored envelope for each voucher of a branch.
    /// </summary>
    public static IQueryable<SyncIngestionEnvelope> LatestPerVoucher(IApplicationDbContext db, Guid companyId, Guid branchId)
        => db.SyncIngestionEnvelopes.AsNoTracking()
            .Where(e => e.CompanyId == companyId && e.SourceBranchId == branchId && e.EntityType == "Voucher")
            .Where(e => !db.SyncIngestionEnvelopes.Any(n =>
                n.SourceBranchId == branchId && n.EntityId == e.EntityId && n.ServerSequence > e.ServerSequence));

    /// <summary>
    /// The open authorisation for a branch, or a refusal when there is none.
    /// </summary>
    public static async Task<BranchRecoveryAuthorization> OpenAuthorizationAsync(
        IApplicationDbContext db, Guid companyId, Guid branchId, CancellationToken ct)
    {
        // Only the newest Authorized or InProgress row is considered. If that row is no longer
        // open, the call refuses even when an older matching row exists.
        var now = DateTimeOffset.UtcNow;
        var auth = await db.BranchRecoveryAuthorizations
            .Where(a => a.CompanyId == companyId && a.BranchId == branchId
                && (a.Status == "Authorized" || a.Status == "InProgress"))
            .OrderByDescending(a => a.AuthorizedAtUtc)
            .FirstOrDefaultAsync(ct);

        // Callers get the authorisation itself and never null, so a missing or lapsed
        // authorisation stops the request here as a forbidden error.
        if (auth is null || !auth.IsOpen(now))
            throw new BranoRel.Shared.Exceptions.ForbiddenException(
                "HQ has not authorised a recovery for this branch, or the authorisation has expired. Ask HQ: HQ & Branches > Branches & devices > Recovery.");

        return auth;
    }
}

/// <summary>Authorise one branch to resend its lost vouchers to the head office for 24 hours.</summary>
public record AuthorizeBranchRecoveryCommand(Guid CompanyId, Guid BranchId, string Reason, string CurrentPassword)
    : IRequest<BranchRecoveryAuthorizationDto>, ICompanyScopedRequest;

public class AuthorizeBranchRecoveryCommandValidator : AbstractValidator<AuthorizeBranchRecoveryCommand>
{
    public AuthorizeBranchRecoveryCommandValidator()
    {
        // The reason must be between 10 and 500 characters. The password only has to be non-empty
        // here, because the handler checks it against the stored hash.
        RuleFor(x => x.Reason).NotEmpty().MinimumLength(10)
            .WithMessage("Describe why the branch needs recovery (at least 10 characters).");
        RuleFor(x => x.Reason).MaximumLength(500);
        RuleFor(x => x.CurrentPassword).NotEmpty().WithMessage("Re-enter your password to authorise a recovery.");
    }
}

public class AuthorizeBranchRecoveryCommandHandler : IRequestHandler<AuthorizeBranchRecoveryCommand, BranchRecoveryAuthorizationDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IPasswordHasher _hasher;

    public AuthorizeBranchRecoveryCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, IPasswordHasher hasher)
    { _db = db; _currentUser = currentUser; _hasher = hasher; }

    public async Task<BranchRecoveryAuthorizationDto> Handle(AuthorizeBranchRecoveryCommand request, CancellationToken ct)
    {
        // A request with no signed-in user fails before any database work.
        var userId = _currentUser.UserId
            ?? throw new UnauthorizedAccessException("You must be signed in.");

        // The authorisation is confirmed against the signed-in user's own credentials.
        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct)
            ?? throw new ForbiddenException("Only an HQ user can authorise a branch recovery.");

        // A wrong password is reported as a validation error keyed "currentPassword", so the form
        // can show it on that field rather than as a refusal.
        if (!_hasher.Verify(request.CurrentPassword, user.PasswordHash))
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["currentPassword"] = new[] { "Your password is not correct." }
            });

        // Matching on both branch id and company id means a branch from another company is
        // reported as not found.
        var branch = await _db.Branches.FirstOrDefaultAsync(b => b.Id == request.BranchId && b.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException("Branch", request.BranchId);

        // The head office and any branch that is inactive or not yet activated cannot be
        // authorised.
        if (branch.IsHeadquarters)
            throw new ConflictException("The head office is the web database itself; it is recovered from its SQL backups, not from here.");
        if (!branch.IsActive || branch.ActivationStatus != BranchActivationStatus.Active)
            throw new ConflictException($"Branch {branch.BranchCode} is {branch.ActivationStatus}. Activate it first.");

        var now = DateTimeOffset.UtcNow;

        // One authorisation at a time: any still open for this branch is cancelled first.
        var open = await _db.BranchRecoveryAuthorizations
            .Where(a => a.CompanyId == request.CompanyId && a.BranchId == request.BranchId
                && (a.Status == "Authorized" || a.Status == "InProgress"))
            .ToListAsync(ct);
        // Open rows are cancelled with the same timestamp that the new authorisation is created
        // with. This keeps at most one open authorisation per branch once the save succeeds.
        foreach (var o in open) o.Cancel(now);

        // The validity window passed in is 24 hours from now.
        var auth = BranchRecoveryAuthorization.Create(
            request.CompanyId, request.BranchId, request.Reason, userId, user.FullName, now, BranchRecoveryData.Validity);
        _db.BranchRecoveryAuthorizations.Add(auth);
        // One save commits the cancellations and the new row together, so a failure leaves the
        // earlier authorisation untouched.
        await _db.SaveChangesAsync(ct);

        // The result is built with the same now, so its effective status is the freshly stored
        // one.
        return BranchRecoveryData.ToDto(auth, now);
    }
}

public record CancelBranchRecoveryCommand(Guid CompanyId, Guid BranchId, Guid AuthorizationId)
    : IRequest<bool>, ICompanyScopedRequest;

public class CancelBranchRecoveryCommandHandler : IRequestHandler<CancelBranchRecoveryCommand, bool>
{
    private readonly IApplicationDbContext _db;
    public CancelBranchRecoveryCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<bool> Handle(CancelBranchRecoveryCommand request, CancellationToken ct)
    {
        // The id must belong to the given company and branch as well. An id from elsewhere gives
        // not found instead of cancelling someone else's authorisation.
        var auth = await _db.BranchRecoveryAuthorizations
            .FirstOrDefaultAsync(a => a.Id == request.AuthorizationId && a.CompanyId == request.CompanyId
                && a.BranchId == request.BranchId, ct)
            ?? throw new NotFoundException("BranchRecoveryAuthorization", request.AuthorizationId);

        auth.Cancel(DateTimeOffset.UtcNow);
        await _db.SaveChangesAsync(ct);
        // True is returned whenever the lookup succeeded and the save did not throw.
        return true;
    }
}

/// <summary>The authorisations HQ has issued for a branch, newest first.</summary>
public record GetBranchRecoveriesQuery(Guid CompanyId, Guid BranchId)
    : IRequest<List<BranchRecoveryAuthorizationDto>>, ICompanyScopedRequest;
