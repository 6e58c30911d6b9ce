using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Roles.Common;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Persistence.Context;
using BranoRel.Shared.Constants;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Persistence.Seed;

/// <summary>
/// What a fresh database needs before anyone can sign in and start a company: the system roles,
/// the built-in owner (owner@branorel.local, signing in as "owner" with the well-known first
/// password, which must be changed at the first sign-in) and the closed support login
/// (connect@branorel.local). Companies seed their own groups, ledgers and voucher types when created.
/// Every step only adds what is missing, so the seed runs on every upkeep pass.
/// </summary>
public static class DbInitializer
{
    public const string OwnerEmail = "owner@branorel.local";
    public const string SupportEmail = "connect@branorel.local";

    /// <summary>The first password of the built-in owner.</summary>
    private static string FirstOwnerPassword => DefaultCredentials.KnownDefaults[0];

    /// <summary>The single-installation roles; the head-office, branch and party roles are made where they are used.</summary>
    private static readonly (string Name, string Description)[] StaffRoles =
    [
        (SystemRoles.Owner, "Owner of the installation - full access"),
        (SystemRoles.Administrator, "Administrator - full access to the companies granted"),
        (SystemRoles.Accountant, "Accountant"),
        (SystemRoles.DataEntryOperator, "Data entry operator"),
        (SystemRoles.Auditor, "Auditor"),
        (SystemRoles.BillingStaff, "Billing staff"),
        (SystemRoles.StoreManager, "Store manager"),
        (SystemRoles.Salesman, "Salesman"),
        (SystemRoles.DispatchManager, "Dispatch manager"),
    ];

    public static async Task SeedAsync(ApplicationDbContext db, IPasswordHasher passwordHasher, CancellationToken cancellationToken = default)
    {
        var existing = await db.Roles.IgnoreQueryFilters().Select(r => r.Name).ToListAsync(cancellationToken);
        foreach (var (name, description) in StaffRoles.Where(r => !existing.Contains(r.Name)))
        {
            // The ready-made roles come from their setups; the Accountant and Data Entry Operator get their report keys.
            var setup = DefaultRoleSetups.SupermarketRoles.Concat(DefaultRoleSetups.FieldRoles).FirstOrDefault(s => s.Name == name);
            var role = setup is null ? new ApplicationRole(name, description, isSystemDefined: true) : DefaultRoleSetups.Build(setup);
            // The owner is a super user whatever its grants; the administrator holds every staff key.
            if (name is SystemRoles.Owner or SystemRoles.Administrator)
                foreach (var key in Permissions.All) role.GrantPermission(key);
            foreach (var key in DefaultRoleSetups.SystemRoleReports.GetValueOrDefault(name, [])) role.AllowReportKey(key);
            db.Roles.Add(role);
        }
        await db.SaveChangesAsync(cancellationToken);

        var ownerRole = await db.Roles.FirstAsync(r => r.Name == SystemRoles.Owner, cancellationToken);

        var normalizedOwner = OwnerEmail.ToUpperInvariant();
        if (!await db.Users.IgnoreQueryFilters().AnyAsync(u => u.NormalizedEmail == normalizedOwner, cancellationToken))
        {
            var owner = new ApplicationUser("Owner", OwnerEmail, passwordHasher.Hash(FirstOwnerPassword), mustResetPassword: true);
            owner.VerifyEmail();
            owner.AssignRole(ownerRole.Id);
            db.Users.Add(owner);
        }

        if (!await db.Users.IgnoreQueryFilters().AnyAsync(u => u.NormalizedEmail == SupportAccessRules.NormalizedSupportEmail, cancellationToken))
        {
            // Closed until the owner opens support access: an unknown password, inactive.
            var support = new ApplicationUser("ElraTro Support", SupportEmail, passwordHasher.Hash(UnknownPassword()));
            support.VerifyEmail();
            support.CloseSupportAccess(passwordHasher.Hash(UnknownPassword()));
            db.Users.Add(support);
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// While the built-in owner still has to change the first password, its stored hash is kept on
    /// the current first password (a database seeded with an older one is brought in line).
    /// </summary>
    public static async Task EnsureDesktopOwnerFirstPasswordAsync(ApplicationDbContext db, IPasswordHasher passwordHasher, CancellationToken cancellationToken = default)
    {
        var normalizedOwner = OwnerEmail.ToUpperInvariant();
        var owner = await db.Users.FirstOrDefaultAsync(u => u.NormalizedEmail == normalizedOwner, cancellationToken);
        if (owner is null || !owner.IsActive || !owner.MustResetPassword) return;

        if (Verifies(passwordHasher, FirstOwnerPassword, owner.PasswordHash)) return;

        owner.SetPasswordHash(passwordHasher.Hash(FirstOwnerPassword));
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Creates the owner the setup wizard was given (role Owner) and switches the built-in owner
    /// sign-in off, as the sign-in screen tells its user.
    /// </summary>
    public static async Task CreateOwnerAdministratorAsync(ApplicationDbContext db, IPasswordHasher passwordHasher,
        string fullName, string email, string phone, string password, CancellationToken cancellationToken = default)
    {
        var ownerRole = await db.Roles.FirstAsync(r => r.Name == SystemRoles.Owner, cancellationToken);
        var normalized = email.Trim().ToUpperInvariant();
        var user = await db.Users.Include(u => u.UserRoles).FirstOrDefaultAsync(u => u.NormalizedEmail == normalized, cancellationToken);
        if (user is null)
        {
            user = new ApplicationUser(fullName.Trim(), email.Trim(), passwordHasher.Hash(password),
                phoneNumber: string.IsNullOrWhiteSpace(phone) ? null : phone.Trim());
            user.VerifyEmail();
            db.Users.Add(user);
        }
        else
        {
            user.SetPasswordHash(passwordHasher.Hash(password));
            user.Activate();
        }
        user.AssignRole(ownerRole.Id);

        var normalizedOwner = OwnerEmail.ToUpperInvariant();
        var builtIn = await db.Users.FirstOrDefaultAsync(u => u.NormalizedEmail == normalizedOwner, cancellationToken);
        builtIn?.Deactivate();

        await db.SaveChangesAsync(cancellationToken);
    }

    private static bool Verifies(IPasswordHasher passwordHasher, string password, string hash)
    {
        try { return passwordHasher.Verify(password, hash); }
        catch { return false; }
    }

    private static string UnknownPassword() =>
        Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(33));
}
