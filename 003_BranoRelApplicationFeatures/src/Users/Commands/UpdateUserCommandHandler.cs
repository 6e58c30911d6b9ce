using BranoRel.Application.Features.Auth;
using BranoRel.Application.Features.BranchSync.Users;
using BranoRel.Application.Features.Roles.Common;
using BranoRel.Application.Features.Users.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Users.Dtos;
using BranoRel.Domain.Entities.Identity;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Users.Commands;

public class UpdateUserCommandHandler : IRequestHandler<UpdateUserCommand, UserDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public UpdateUserCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<UserDto> Handle(UpdateUserCommand request, CancellationToken cancellationToken)
    {
        var user = await _db.Users
            .Include(u => u.UserRoles)
            .Include(u => u.CompanyAccess)
            .FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken)
            ?? throw new NotFoundException(nameof(ApplicationUser), request.UserId);

        var currentRoleIds = user.UserRoles.Select(r => r.RoleId).ToHashSet();
        var roleIds = request.RoleIds.Distinct().ToHashSet();

        // Resolve the requested and current roles once (name matters for the rules below).
        var roles = await _db.Roles
            .Where(r => roleIds.Contains(r.Id) || currentRoleIds.Contains(r.Id))
            .Select(r => new { r.Id, r.Name })
            .ToListAsync(cancellationToken);

        // A requested id with no matching row fails the whole update before any change is made;
        // current roles missing from the table are not checked here.
        if (roleIds.Any(id => roles.All(r => r.Id != id)))
            throw new NotFoundException(nameof(ApplicationRole), "one or more of the selected roles");

        // Company access: every requested company must exist
        var existingCompanyIds = user.CompanyAccess.Select(c => c.CompanyId).ToHashSet();
        var requestedCompanyIds = request.CompanyIds.Distinct().ToHashSet();

        var foundCompanies = await _db.Companies
            .CountAsync(c => requestedCompanyIds.Contains(c.Id), cancellationToken);
        // Comparing counts works only because requestedCompanyIds is already de-duplicated; an
        // empty request finds zero and passes.
        if (foundCompanies != requestedCompanyIds.Count)
            throw new NotFoundException(nameof(BranoRel.Domain.Entities.Accounting.Company),
                "one or more of the selected companies");

        // roles holds both requested and current roles; the first list keeps the current ones, the
        // second only the requested roles the user does not hold yet.
        var roleNamesForCompanyCheck = roles.Where(r => currentRoleIds.Contains(r.Id)).Select(r => r.Name).ToList();
        var addedRoleNames = roles.Where(r => roleIds.Contains(r.Id) && !currentRoleIds.Contains(r.Id)).Select(r => r.Name).ToList();
        // The super-user test uses the roles the user holds before this update, so dropping or
        // adding roles in the same request can't change who may manage the account.
        var targetIsSuperUser = UserAccessRules.IsSuperUser(user, roleNamesForCompanyCheck);
        if (!UserAccessRules.CanManage(_currentUser, user, targetIsSuperUser))
            throw new ForbiddenException("You do not have access to manage this user.");
        // Branch-sync gate: branch accounts may only be changed locally when allowed.
        await HqManagedLogins.EnsureLocalChangeAllowedAsync(_db, _currentUser, user.Id,
            $"{user.FullName}'s login", cancellationToken, true);
        UserAccessRules.EnsureCanAssign(_currentUser, addedRoleNames);
        // Only the delta is checked — keeping roles the user already holds stays allowed.
        await RoleGrantGuard.EnsureCanAssignRolesAsync(
            _db, _currentUser, roleIds.Except(currentRoleIds), cancellationToken);
        // Only newly added companies need a grant check, mirroring the role delta above.
        UserAccessRules.EnsureCanGrant(_currentUser, requestedCompanyIds.Except(existingCompanyIds));

        // You can't deactivate your own login — it would lock you out of your own session.
        if (!request.IsActive && _currentUser.UserId == user.Id)
            throw new FluentValidation.ValidationException("You can't deactivate your own account.");
        // Deactivating a super user needs an unrestricted caller.
        if (!request.IsActive && targetIsSuperUser
            && !UserAccessRules.IsUnrestricted(_currentUser))
            throw new ForbiddenException("Only the Owner can deactivate this account.");

        // Merge the requested companies with the existing access.
        var retainedCompanyIds = UserAccessRules.MergeCompanyAccess(
            _currentUser, existingCompanyIds, requestedCompanyIds);

        // Roles — remove the dropped ones, add the new ones
        foreach (var removed in currentRoleIds.Except(roleIds))
            user.RemoveRole(removed);
        foreach (var added in roleIds.Except(currentRoleIds))
            user.AssignRole(added);

        // Company access — only when it changed
        foreach (var removed in existingCompanyIds.Except(retainedCompanyIds))
            user.RevokeCompanyAccess(removed);
        foreach (var added in retainedCompanyIds.Except(existingCompanyIds))
            user.GrantCompanyAccess(added);

        // Activate or Deactivate runs on every update, even when the state is unchanged.
        if (request.IsActive) user.Activate();
        else user.Deactivate();

        // Phone — blank clears it; otherwise it is compared on its last 10 digits and must be unique.
        if (request.PhoneNumber is not null)
        {
            // A non-null blank string clears the number, while null leaves it untouched. Example:
            // "+1 (555) 123-4567" and "5551234567" compare as the same number if Last10 keeps the
            // last ten digits.
            var phone = string.IsNullOrWhiteSpace(request.PhoneNumber)
                ? null : PhoneNumbers.Last10(request.PhoneNumber);
            if (phone is not null && phone != PhoneNumbers.Last10(user.PhoneNumber ?? string.Empty))
            {
                // Stored numbers may be formatted differently, so they are loaded and reduced to
                // their last 10 digits in memory rather than compared in the query.
                var taken = await _db.Users
                    .Where(u => u.Id != user.Id && u.PhoneNumber != null && u.PhoneNumber != "")
                    .Select(u => u.PhoneNumber)
                    .ToListAsync(cancellationToken);
                if (taken.Any(p => PhoneNumbers.Last10(p) == phone))
                    throw new ConflictException($"Another account already uses mobile number {request.PhoneNumber.Trim()}.");
            }
            // Reached even when the number is unchanged, so the stored value is rewritten in its
            // normalised form.
            user.SetPhoneNumber(phone);
        }

        // Rename — clean, then duplicate-check so two accounts don't share a name.
        var name = UserNames.Clean(request.FullName);
        // Comparing keys rather than raw text lets a user fix spacing or case without tripping the
        // duplicate check against itself.
        if (UserNames.Key(name) != UserNames.Key(user.FullName))
        {
            var nameKey = UserNames.Key(name);
            // Every other account's name is loaded because the key is computed in code, not in the
            // database; inactive accounts count as duplicates too.
            var others = await _db.Users.Where(u => u.Id != user.Id)
                .Select(u => new { u.FullName, u.PartyLedgerId, u.IsActive })
                .ToListAsync(cancellationToken);
            var match = others.FirstOrDefault(n => UserNames.Key(n.FullName) == nameKey);
            if (match is not null)
                throw new ConflictException(UserNames.DuplicateMessage(name, match.PartyLedgerId is not null, match.IsActive));
        }
        // Rename always runs, so the cleaned form is stored even when the key did not change.
        user.Rename(name);

        await _db.SaveChangesAsync(cancellationToken);

        // Role names come from the lookup made before saving; ids missing from it fall back to the
        // placeholder text.
        var roleNames = roles.ToDictionary(r => r.Id, r => r.Name);
        // The summary lists only the companies the caller is allowed to see, which may be fewer
        // than the user actually has.
        var shownCompanyIds = UserAccessRules.VisibleCompanies(_currentUser, retainedCompanyIds).ToList();
        var companyNames = await _db.Companies.Where(c => shownCompanyIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Name })
            .ToDictionaryAsync(c => c.Id, c => c.Name, cancellationToken);

        return new UserDto(
            user.Id,
            user.FullName,
            user.Email,
            user.IsActive,
            user.IsEmailVerified,
            user.IsLockedOut,
            user.LastLoginAtUtc,
            roleIds.Select(id => new UserRoleSummaryDto(id, roleNames.GetValueOrDefault(id, "(unknown role)"))).ToList(),
            shownCompanyIds.Select(id => new UserCompanyAccessSummaryDto(id, companyNames.GetValueOrDefault(id, "(unknown company)"))).ToList(),
            user.PhoneNumber,
            user.SecurityQuestion,
            user.PartyLedgerId);
    }
}
