using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Auth;
using BranoRel.Application.Features.Roles.Common;
using BranoRel.Application.Features.Users.Common;
using BranoRel.Application.Features.Users.Dtos;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Users.Commands;

/// <summary>
/// Creates a staff login. Checks run in order (access, roles, companies, name, email, mobile) and
/// the first failure throws before anything is saved, so a rejected request writes nothing.
/// </summary>
public class CreateUserCommandHandler(
    IApplicationDbContext db,
    IPasswordHasher passwordHasher,
    ICurrentUserService currentUser)
    : IRequestHandler<CreateUserCommand, UserDto>
{
    /// <summary>Computes the login email to store on a user who was created without one.
    /// A number with digits becomes the login (its last 10 digits when longer); otherwise the user's
    /// name is used, lowercased and reduced to letters and digits. makeUnique appends a short suffix
    /// taken from newUserId, as the fallback when the name-based login is already taken.</summary>
    public static string GeneratedEmail(string? phoneNumber, string fullName, Guid newUserId, bool makeUnique)
    {
        // A mobile's subscriber number is its last 10 digits, whatever prefixes the input carries,
        // so longer inputs keep only their trailing 10 digits.
        var digits = BranoRel.Application.Features.Auth.PhoneNumbers.Digits(phoneNumber);
        if (digits.Length > 0)
        {
            var loginNumber = digits.Length > 10 ? digits[^10..] : digits;
            return loginNumber + "@branorel.local";
        }

        var namePart = new string(fullName.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        if (namePart.Length == 0)
        {
            // A name with no letters or digits, e.g. "--", falls back to "user".
            namePart = "user";
        }
        // The suffix is the first 6 hex characters of newUserId. It is not checked again, so a
        // second collision is only caught by the database, if at all.
        return makeUnique
            ? $"{namePart}_{newUserId.ToString("N")[..6]}@branorel.local"
            : $"{namePart}@branorel.local";
    }

    public async Task<UserDto> Handle(
        CreateUserCommand request,
        CancellationToken cancellationToken)
    {
        // Mobile number typed into "Username" counts as its phone number (the user enters a mobile
        // and expects that number to be the login).
        if (CreateUserCommandValidator.IsMobile(request.Email))
        {
            // Moves a typed mobile into PhoneNumber and clears Email, so the login email is then
            // generated from the number. A phone already given separately is kept, and the typed
            // mobile is then dropped.
            request = request with
            {
                PhoneNumber = string.IsNullOrWhiteSpace(request.PhoneNumber) ? request.Email : request.PhoneNumber,
                Email = null,
            };
        }

        var roleIds = request.RoleIds.Distinct().ToList();
        var companyIds = request.CompanyIds.Distinct().ToList();

        UserAccessRules.EnsureHasCompany(currentUser, companyIds);
        UserAccessRules.EnsureCanGrant(currentUser, companyIds);

        var roles = await db.Roles
            .Where(r => roleIds.Contains(r.Id))
            .Select(r => new { r.Id, r.Name })
            .ToListAsync(cancellationToken);

        // The ids were made distinct, so a count mismatch means at least one id has no row. The
        // message does not say which one.
        if (roles.Count != roleIds.Count)
        {
            throw new NotFoundException(nameof(ApplicationRole), "one or more of the selected roles");
        }
        UserAccessRules.EnsureCanAssign(currentUser, roles.Select(r => r.Name));
        // Runs after the name-based check and needs the validated ids, so it never sees ids that
        // have no row.
        await RoleGrantGuard.EnsureCanAssignRolesAsync(db, currentUser, roleIds, cancellationToken);

        var companies = await db.Companies
            .Where(c => companyIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Name })
            .ToListAsync(cancellationToken);

        if (companies.Count != companyIds.Count)
        {
            throw new NotFoundException(nameof(Domain.Entities.Accounting.Company), "one or more of the selected companies");
        }

        // Same person can't have two accounts (e.g. "Ramesh" and "Ramesh Sharma") - checked broadly
        // (anyone, active or not) with an admin-readable message naming the offender.
        var fullName = UserNames.Clean(request.FullName);
        var nameKey = UserNames.Key(fullName);
        // Every user's name is loaded and compared in memory because UserNames.Key runs in C# and
        // cannot be translated to SQL. The cost grows with the user table.
        var nameMatch = (await db.Users
            .Select(u => new { u.FullName, u.PartyLedgerId, u.IsActive })
            .ToListAsync(cancellationToken))
            .FirstOrDefault(n => UserNames.Key(n.FullName) == nameKey);
        if (nameMatch is not null)
        {
            throw new ConflictException(UserNames.DuplicateMessage(
                fullName,
                nameMatch.PartyLedgerId != null,
                nameMatch.IsActive));
        }

        string? normalizedPhone = null;
        if (!string.IsNullOrWhiteSpace(request.PhoneNumber))
        {
            var last10 = PhoneNumbers.Last10(request.PhoneNumber);
            // Ten or more digits store only the last 10, e.g. "+91 98765 43210" becomes
            // "9876543210". Shorter input is stored trimmed but otherwise as typed.
            normalizedPhone = PhoneNumbers.Digits(request.PhoneNumber).Length >= 10
                ? last10
                : request.PhoneNumber.Trim();
        }

        // Resolve the login email before the existence check, so the same value is checked and stored.
        var newUserId = Guid.NewGuid();
        var hasExplicitEmail = !string.IsNullOrWhiteSpace(request.Email);
        var loginEmailFromNumber = hasExplicitEmail
            ? request.Email!.Trim()
            : GeneratedEmail(normalizedPhone, fullName, newUserId, makeUnique: false);
        // Uppercased to match the stored NormalizedEmail column. The explicit email is checked as
        // typed, so a typed email that looks like another user's generated login counts as a
        // collision.
        var normalizedEmail = loginEmailFromNumber.ToUpperInvariant();

        var emailTaken = await db.Users.AnyAsync(u => u.NormalizedEmail == normalizedEmail, cancellationToken);
        if (emailTaken)
        {
            // An explicit, caller-supplied email colliding is a hard conflict, as is a generated
            // login from a mobile number. Only a name-based login gets a unique suffix instead.
            if (hasExplicitEmail)
            {
                throw new ConflictException($"An account with email/username '{request.Email}' already exists.");
            }
            // A generated email only exists without an explicit one, so here it came from the
            // phone digits or the name. A phone-based login is the number itself, so a clash means
            // that number already has an account.
            if (string.IsNullOrWhiteSpace(normalizedPhone))
            {
                // Phone-less account - the readable-name email IS the login handle, so a collision
                // gets the makeUnique suffix fallback rather than a flat ConflictException.
                loginEmailFromNumber = GeneratedEmail(null, fullName, newUserId, makeUnique: true);
            }
            else
            {
                throw new ConflictException($"An account for mobile number '{request.PhoneNumber}' already exists. Edit that account instead of creating a new one.");
            }
        }

        // Same 10-digit mobile can't have two accounts (e.g. an ordinary Users login and a customer/vendor PORTAL login both
        // registered with the customer's own number) - compared on the last 10 digits of each stored PhoneNumber.
        if (!string.IsNullOrWhiteSpace(request.PhoneNumber))
        {
            var newPhone10 = PhoneNumbers.Last10(request.PhoneNumber);
            // Shorter numbers skip this cross-check, so they are only caught through the
            // generated-email check above.
            if (newPhone10.Length == 10)
            {
                // Stored numbers may carry prefixes or spacing, so they are reduced to their last
                // 10 digits in memory and not compared in SQL.
                var existingPhones = await db.Users
                    .Where(u => u.PhoneNumber != null && u.PhoneNumber != "")
                    .Select(u => u.PhoneNumber!)
                    .ToListAsync(cancellationToken);
                if (existingPhones.Any(p => PhoneNumbers.Last10(p) == newPhone10))
                {
                    throw new ConflictException($"An account with mobile number '{request.PhoneNumber}' already exists - this most commonly means a customer or vendor already has a Party Portal login for this number. Edit that existing account instead of creating a new one.");
                }
            }
        }

        // The security answer is trimmed and lowercased before hashing, so checking it later must
        // apply the same steps to match.
        var user = new ApplicationUser(
            fullName,
            loginEmailFromNumber,
            passwordHasher.Hash(request.Password.Trim()),
            partyLedgerId: null,
            phoneNumber: normalizedPhone,
            mustResetPassword: false,
            securityQuestion: request.SecurityQuestion?.Trim(),
            securityAnswer: string.IsNullOrWhiteSpace(request.SecurityAnswer)
                ? null
                : passwordHasher.Hash(request.SecurityAnswer.Trim().ToLowerInvariant()));
        // Counted as verified at once, since an admin creates it and a generated address cannot
        // receive mail.
        user.VerifyEmail();

        foreach (var roleId in roleIds)
        {
            user.AssignRole(roleId);
        }

        foreach (var companyId in companyIds)
        {
            user.GrantCompanyAccess(companyId);
        }

        db.Users.Add(user);
        await db.SaveChangesAsync(cancellationToken);

        // Built from rows already checked to exist, so the fallback labels are not expected to
        // appear.
        var roleNames = roles.ToDictionary(r => r.Id, r => r.Name);
        var companyNames = companies.ToDictionary(c => c.Id, c => c.Name);

        return new UserDto(
            user.Id,
            user.FullName,
            user.Email,
            user.IsActive,
            user.IsEmailVerified,
            user.IsLockedOut,
            user.LastLoginAtUtc,
            roleIds.Select(id => new UserRoleSummaryDto(id, roleNames.GetValueOrDefault(id, "(unknown role)"))).ToList(),
            companyIds.Select(id => new UserCompanyAccessSummaryDto(id, companyNames.GetValueOrDefault(id, "(unknown company)"))).ToList(),
            user.PhoneNumber,
            user.SecurityQuestion,
            null);
    }
}
