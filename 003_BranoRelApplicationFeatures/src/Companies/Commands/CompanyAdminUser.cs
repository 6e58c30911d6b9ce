/*
 * Sets up the first administrator for a company using the caller's database context. It derives an
 * account email from the typed email, the phone digits or the name, then finds any user by that
 * email's upper-cased form. It rejects a phone whose last ten digits another user holds. A found
 * user is linked to the company; otherwise a new one is built. Nothing is saved here, so the
 * caller must save the context.
 */
using FluentValidation;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Auth;
using BranoRel.Domain.Entities.Identity;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Companies.Commands;

/// <summary>
/// The owner / first administrator of a new company.
/// </summary>
public sealed record CompanyAdminRequest(
    string FullName,
    string? Email,
    string? Phone,
    string Password,
    string? SecurityQuestion,
    string? SecurityAnswer);

public static class CompanyAdminUser
{
    /// <summary>
    /// Creates (or links) the Administrator for <paramref name="companyId"/>. Throws
    /// <see cref="ValidationException"/> when the mobile number already belongs to another user,
    /// when the email belongs to a customer / vendor portal login, or when a new account must be
    /// created but the Administrator role is missing.
    /// </summary>
    public static async Task ProvisionAsync(
        IApplicationDbContext db,
        IPasswordHasher passwordHasher,
        Guid companyId,
        CompanyAdminRequest admin,
        CancellationToken cancellationToken)
    {
        // A phone with at least ten digits is cut to PhoneNumbers.Last10. A shorter one is kept as
        // typed, only trimmed, and a blank one becomes null.
        string? normalizedPhone = string.IsNullOrWhiteSpace(admin.Phone)
            ? null
            : PhoneNumbers.Digits(admin.Phone).Length >= 10
                ? PhoneNumbers.Last10(admin.Phone)
                : admin.Phone.Trim();

        // Fallback order is the typed email, then the phone digits, then the letters and digits of
        // the name. The last two build an address under branorel.local.
        string emailForAccount;
        if (!string.IsNullOrWhiteSpace(admin.Email))
        {
            emailForAccount = admin.Email.Trim();
        }
        else if (!string.IsNullOrWhiteSpace(normalizedPhone) && PhoneNumbers.Digits(normalizedPhone).Length > 0)
        {
            emailForAccount = PhoneNumbers.Digits(normalizedPhone) + "@branorel.local";
        }
        else
        {
            string localPart = !string.IsNullOrWhiteSpace(admin.FullName)
                ? new string(admin.FullName.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant()
                : "admin";
            if (localPart.Length == 0) localPart = "admin";
            emailForAccount = $"{localPart}_{companyId.ToString()[..6]}@branorel.local";
        }
        string normalizedEmail = emailForAccount.ToUpperInvariant();

        ApplicationUser? existingUser = await db.Users
            .Include(u => u.CompanyAccess)
            .Include(u => u.UserRoles)
            .FirstOrDefaultAsync(u => u.NormalizedEmail == normalizedEmail, cancellationToken);

        if (!string.IsNullOrWhiteSpace(normalizedPhone) && PhoneNumbers.Last10(normalizedPhone).Length == 10)
        {
            string phone10 = PhoneNumbers.Last10(normalizedPhone);
            // Every user's id and phone are loaded and compared in memory by their last ten
            // digits. The user found by email is left out, so linking that same person is not a
            // conflict.
            var phoneOwner = (await db.Users
                    .Where(u => u.PhoneNumber != null && u.PhoneNumber != "")
                    .Select(u => new { u.Id, u.PhoneNumber })
                    .ToListAsync(cancellationToken))
                .FirstOrDefault(p => PhoneNumbers.Last10(p.PhoneNumber!) == phone10
                                     && (existingUser == null || p.Id != existingUser.Id));
            if (phoneOwner is not null)
                throw new ValidationException(
                    $"Another user already has the mobile number {normalizedPhone}. Use a different number, or enter that user's email to link them to this company.");
        }

        if (existingUser is not null)
        {
            if (existingUser.PartyLedgerId is not null)
                throw new ValidationException("That email belongs to a customer / vendor portal login. Use a different email or number for the company admin.");

            existingUser.GrantCompanyAccess(companyId);
            // The Administrator role is added only to a user with no roles at all. It is skipped
            // without error if the role does not exist.
            if (existingUser.UserRoles.Count == 0)
            {
                var admRole = await db.Roles.FirstOrDefaultAsync(r => r.Name == "Administrator", cancellationToken);
                if (admRole is not null) existingUser.AssignRole(admRole.Id);
            }
            return;
        }

        var role = await db.Roles.FirstOrDefaultAsync(r => r.Name == "Administrator", cancellationToken)
            ?? throw new ValidationException("The Administrator role is missing, so a company admin can't be created. Create the role in Roles first.");

        // The password is trimmed before hashing, and the security answer is trimmed and
        // lower-cased, so later checks must normalize input the same way.
        var user = new ApplicationUser(
            string.IsNullOrWhiteSpace(admin.FullName) ? "Administrator" : admin.FullName.Trim(),
            emailForAccount,
            passwordHasher.Hash(admin.Password.Trim()),
            null,
            normalizedPhone,
            false,
            admin.SecurityQuestion?.Trim(),
            string.IsNullOrWhiteSpace(admin.SecurityAnswer) ? null : passwordHasher.Hash(admin.SecurityAnswer.Trim().ToLowerInvariant()));
        user.VerifyEmail();
        user.AssignRole(role.Id);
        user.GrantCompanyAccess(companyId);
        db.Users.Add(user);
    }
}
