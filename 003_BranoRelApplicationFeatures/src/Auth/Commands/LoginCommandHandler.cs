using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Auth.Commands;
using BranoRel.Application.Features.Auth.Common;
using BranoRel.Application.Features.Auth.Dtos;
using BranoRel.Application.Features.PartyPortal.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Identity;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Auth.Commands;

public class LoginCommandHandler : IRequestHandler<LoginCommand, AuthResultDto>
{
    // Brute-force guard for the self-service party provisioning path. The public login
    // endpoint is anonymous; without a lockout a phone + 4-digit PIN combination could be
    // brute-forced. Five wrong PINs within the window pause provisioning for that mobile.
    private const int PartyProvisionMaxFailedAttempts = 5;
    private const int PartyProvisionLockoutWindowMinutes = 15;

    // Per-ledger gates so a burst of identical first-login requests cannot race past the
    // lookup and spawn duplicate logins.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, SemaphoreSlim> ProvisionGates = new();

    private readonly IApplicationDbContext _db;
    private readonly IPasswordHasher _passwordHasher;
    private readonly ITokenService _tokenService;
    private readonly ICurrentUserService _currentUser;

    public LoginCommandHandler(IApplicationDbContext db, IPasswordHasher passwordHasher, ITokenService tokenService, ICurrentUserService currentUser)
    {
        _db = db;
        _passwordHasher = passwordHasher;
        _tokenService = tokenService;
        _currentUser = currentUser;
    }

    public async Task<AuthResultDto> Handle(LoginCommand request, CancellationToken cancellationToken)
    {
        var key = IdentifierKey.From(request.EffectiveIdentifier);
        // This is left empty for non-mobile keys. It is read only in the mobile branch, where it
        // is always set.
        string phone10 = key.IsMobile ? key.Phone10 : string.Empty;

        // The match rules live in UserIdentifierLookup.
        var users = await UserIdentifierLookup.Candidates(
                _db.Users.Include(u => u.UserRoles).Include(u => u.CompanyAccess), key)
            .ToListAsync(cancellationToken);

        // When the identifier still matches several accounts, the supplied password decides.
        IReadOnlyList<ApplicationUser> narrowed = UserIdentifierLookup.Narrow(users, key);
        ApplicationUser? user = null;
        if (narrowed.Count == 1)
        {
            user = narrowed[0];
        }
        else if (narrowed.Count > 1)
        {
            user = await ChooseByPasswordAsync(narrowed, request.Password, request.EffectiveIdentifier, cancellationToken);
        }

        // Self-service: a customer or vendor with a mobile number can sign in with that number
        // and the starter PIN (the last four digits of the number).
        bool createdByPin = false;
        bool invalidPin = false;
        if (user is null && key.IsMobile)
        {
            // The database narrows on the last four digits; the full ten-digit match runs in memory.
            var tail = key.Phone10.Substring(6);
            var phoneMatches = await _db.Ledgers.AsNoTracking()
                .Where(l => l.IsActive && l.PhoneNumber != null && l.PhoneNumber.Contains(tail))
                .ToListAsync(cancellationToken);
            // Contains on the last four digits also matches numbers that merely include them. For
            // example, a key ending in 3210 matches any stored number containing "3210", and the
            // full Last10 comparison keeps only exact ten-digit matches.
            var candidates = phoneMatches
                .Where(l => PhoneNumbers.Last10(l.PhoneNumber) == key.Phone10)
                .ToList();
            if (candidates.Count > 1)
            {
                // Prefer the ledgers that are filed under a party group.
                var ledgerCompanyIds = candidates.Select(l => l.CompanyId).Distinct().ToList();
                var groupsByCompany = await _db.AccountGroups.AsNoTracking()
                    .Where(g => ledgerCompanyIds.Contains(g.CompanyId))
                    .ToListAsync(cancellationToken);
                var groups = groupsByCompany
                    .GroupBy(g => g.CompanyId)
                    .ToDictionary(g => g.Key, g => (IReadOnlyCollection<AccountGroup>)g.ToList());
                var resolved = candidates
                    .Where(l => groups.TryGetValue(l.CompanyId, out var gs) && PartyTypeResolver.IsParty(l.AccountGroupId, gs))
                    .ToList();
                // When no candidate sits under a party group, all phone matches are kept and the
                // more-than-one-ledger refusal applies.
                if (resolved.Count > 0)
                    candidates = resolved;
            }
            var ledgerIds = candidates.Select(l => l.Id).ToList();
            // Signed in once already: a login exists for one of these ledgers.
            var existing = ledgerIds.Count == 0
                ? new List<ApplicationUser>()
                : await _db.Users.Include(u => u.UserRoles).Include(u => u.CompanyAccess)
                    .Where(u => u.PartyLedgerId != null && ledgerIds.Contains(u.PartyLedgerId.Value))
                    .ToListAsync(cancellationToken);
            // Active logins are preferred. When every linked login is inactive they are still
            // used, so the party reaches the inactive-account refusal instead of getting a fresh
            // login provisioned.
            var existingByDigits = existing.Where(u => u.IsActive).ToList();
            if (existingByDigits.Count == 0)
                existingByDigits = existing;
            if (existingByDigits.Count > 0)
            {
                if (existingByDigits.Count == 1)
                    user = existingByDigits[0];
                else if (UserIdentifierLookup.AreSameParty(existingByDigits))
                    user = UserIdentifierLookup.PickPrimary(existingByDigits);
                else
                    user = await ChooseByPasswordAsync(existingByDigits, request.Password, request.EffectiveIdentifier, cancellationToken);
            }
            else if (candidates.Count > 0)
            {
                // This is the last four digits of the ten-digit number, the same value
                // DefaultPinMatches compares with phone10[^4..]. For example, 9876543210 gives
                // 3210.
                string defaultPin = key.Phone10.Substring(6);
                bool pinCorrect = request.Password == defaultPin;

                // Per-mobile brute-force guard (see PartyProvisionMaxFailedAttempts): count
                // recent failed attempts for this mobile and refuse once the cap is reached.
                DateTimeOffset lockoutCutoff = DateTimeOffset.UtcNow.AddMinutes(-PartyProvisionLockoutWindowMinutes);
                // Only rows logged under phone10 are counted, which are the PIN-incorrect, locked
                // and refused rows from this branch. When the PIN is wrong, the "User not found"
                // row is skipped further down, so one wrong PIN adds exactly one row here.
                int recentFailures = await _db.LoginHistories
                    .CountAsync(h => h.EmailAttempted == phone10
                                    && !h.WasSuccessful
                                    && h.AttemptedAtUtc >= lockoutCutoff, cancellationToken);

                // The refusal is itself logged as a failure under phone10. Each try during the
                // lockout therefore counts again, and provisioning reopens only after 15 minutes
                // with no attempts for that mobile.
                if (recentFailures >= PartyProvisionMaxFailedAttempts)
                {
                    LogAttempt(null, phone10, false, "Party self-provisioning temporarily locked (too many failed attempts)");
                    // The attempt row is saved before throwing so the failure is recorded and
                    // counts toward the lockout.
                    await _db.SaveChangesAsync(cancellationToken);
                    throw new UnauthorizedAccessException("Too many failed attempts for this mobile number. Please try again later or contact support.");
                }

                // A wrong PIN does not throw here. It falls through to the user-is-null check, so
                // a wrong PIN and an unknown number get the same message and are saved the same
                // way.
                if (!pinCorrect)
                {
                    LogAttempt(null, phone10, false, "Party self-provisioning PIN incorrect");
                    invalidPin = true;
                }
                // A number on more than one ledger is not provisioned automatically.
                else if (candidates.Count > 1)
                {
                    LogAttempt(null, phone10, false, "Party self-provisioning refused - the mobile number is on more than one ledger");
                    await _db.SaveChangesAsync(cancellationToken);
                    throw new UnauthorizedAccessException("This mobile number is registered on more than one account, so a login can't be created automatically. Please ask your administrator to create your login.");
                }
                else
                {
                    string defaultPinProv = defaultPin;
                    var (provUser, newlyCreated) = await ProvisionPartyUserAsync(candidates[0], phone10, defaultPinProv, cancellationToken);
                    user = provUser;
                    createdByPin = newlyCreated;
                }
            }
        }

        if (user is null)
        {
            if (!invalidPin)
                LogAttempt(null, request.EffectiveIdentifier, false, "User not found");
            await _db.SaveChangesAsync(cancellationToken);
            throw new UnauthorizedAccessException("Invalid credentials. Please verify your Email/Username/Mobile and Password/PIN.");
        }

        // Lockout is checked before the support, active and password checks. A locked account is
        // therefore refused without verifying the password or adding to its failure count.
        if (user.IsLockedOut)
        {
            LogAttempt(user.Id, request.EffectiveIdentifier, false, "Account locked out");
            await _db.SaveChangesAsync(cancellationToken);

            // Tell the user how long the sign-in stays locked.
            throw new UnauthorizedAccessException(LockedMessage(user));
        }

        // The support sign-in is allowed only while it is active and its support window ends in
        // the future. Any other state is refused in the next branch.
        if (user.NormalizedEmail == "CONNECT@BRANOREL.LOCAL"
            && user.IsActive
            && user.SupportAccessUntilUtc is { } supportUntil
            && supportUntil > DateTimeOffset.UtcNow)
        {
            // Support access is open: the support sign-in continues like any other account.
        }
        else if (user.NormalizedEmail == "CONNECT@BRANOREL.LOCAL")
        {
            // The support sign-in is refused unless the owner has opened support access and
            // it has not yet lapsed.
            LogAttempt(user.Id, request.EffectiveIdentifier, false, "Support access closed");
            await _db.SaveChangesAsync(cancellationToken);
            throw new UnauthorizedAccessException(
                "ElraTro support access is closed on this installation. The owner signs in with "
                + "their own user name and opens it for a few hours from Support access "
                + "(desktop: Administration > Support access; web / HQ: Help > Support access) "
                + "and reads out the one-time password.");
        }
        else if (!user.IsActive)
        {
            LogAttempt(user.Id, request.EffectiveIdentifier, false, "Account inactive");
            await _db.SaveChangesAsync(cancellationToken);
            throw new UnauthorizedAccessException(
                user.NormalizedEmail == "owner@branorel.local".ToUpperInvariant()
                    ? "The built-in owner sign-in (owner@branorel.local) is switched off on this "
                      + "database because its own owner account was created during setup. Sign in with "
                      + "that owner's user name or name - forgotten? Use \"Can't sign in? Recover access\"."
                    : "This account has been deactivated.");
        }

        if (!ProvesPassword(user, request.Password))
        {
            // The lockout counter takes the time of the last failed attempt into account.
            LogAttempt(user.Id, request.EffectiveIdentifier, false, "Invalid password");
            // LogAttempt only queues the row, so LastFailureAsync reads the database before this
            // attempt is saved and gets the failure before this one. Moving the save ahead of this
            // call would make it return the current attempt's own time.
            bool nowLockedOut = user.RegisterFailedLoginAttempt(
                await LastFailureAsync(user.Id, cancellationToken));
            await _db.SaveChangesAsync(cancellationToken);

            if (nowLockedOut)
            {
                throw new UnauthorizedAccessException(LockedMessage(user));
            }

            // For example, AccessFailedCount 3 leaves 2 and shows the warning, 4 leaves 1 and
            // reads "try", and 2 or fewer failures show no warning.
            int attemptsLeft = 5 - user.AccessFailedCount;
            string? warning = attemptsLeft <= 2
                ? $" {attemptsLeft} more wrong {(attemptsLeft == 1 ? "try" : "tries")} will lock the sign-in for {(int)ApplicationUser.LockoutDuration.TotalMinutes} minutes."
                : null;
            throw new UnauthorizedAccessException("Invalid credentials. Please verify your Email/Username/Mobile and Password/PIN." + warning);
        }

        user.RecordSuccessfulLogin(_currentUser.IpAddress);
        LogAttempt(user.Id, request.EffectiveIdentifier, true, createdByPin ? "Party self-provisioned via default PIN" : null);

        // A party login without any role gets its portal role back on sign-in.
        if (user.PartyLedgerId is { } healLedgerId && user.UserRoles.Count == 0)
        {
            // The role is restored only when the ledger still exists. Otherwise the login
            // continues with no roles.
            Ledger? healLedger = await _db.Ledgers.AsNoTracking()
                .FirstOrDefaultAsync(l => l.Id == healLedgerId, cancellationToken);
            if (healLedger is not null)
            {
                var healGroups = await _db.AccountGroups.AsNoTracking()
                    .Where(g => g.CompanyId == healLedger.CompanyId)
                    .ToListAsync(cancellationToken);
                bool healVendor = PartyTypeResolver.Resolve(healLedger.AccountGroupId, healGroups) == "Vendor";
                var healRole = await GetOrCreatePartyRoleAsync(healVendor, cancellationToken);
                user.AssignRole(healRole.Id);
                await _db.SaveChangesAsync(cancellationToken);
            }
        }

        var resolvedAccess = await UserAccessResolver.ResolveAsync(_db, user, cancellationToken);
        var permissions = resolvedAccess.Permissions;
        var allowedReportKeys = resolvedAccess.AllowedReportKeys;
        bool isSuperUser = resolvedAccess.IsSuperUser;
        var roleNames = resolvedAccess.RoleNames;

        // Party app: look up the linked ledger's company and account-group type.
        Guid? partyCompanyId = null;
        string? partyType = null;

        if (user.PartyLedgerId is { } partyLedgerId)
        {
            var partyLedger = await _db.Ledgers.AsNoTracking().Include(l => l.AccountGroup)
                .FirstOrDefaultAsync(l => l.Id == partyLedgerId, cancellationToken);
            if (partyLedger is not null)
            {
                partyCompanyId = partyLedger.CompanyId;
                var partyGroups = await _db.AccountGroups.AsNoTracking()
                    .Where(g => g.CompanyId == partyLedger.CompanyId)
                    .ToListAsync(cancellationToken);
                partyType = PartyTypeResolver.Resolve(partyLedger.AccountGroupId, partyGroups);
            }
        }

        // Pick an active company the user can access.
        var companyIds = user.CompanyAccess.Select(c => c.CompanyId).ToList();
        // A party login always lands in its ledger's company, and only staff logins go through the
        // default-company resolution.
        var activeCompanyId = partyCompanyId
            ?? await DefaultCompanyResolver.ResolveForStaffAsync(_db, user, companyIds, isSuperUser, cancellationToken);

        var tokens = _tokenService.GenerateTokenPair(
            user.Id,
            user.Email,
            permissions,
            partyCompanyId,
            companyIds,
            isSuperUser,
            request.DeviceInfo,
            _currentUser.IpAddress,
            allowedReportKeys);

        // Only the hash of the refresh token is stored. The raw token goes back to the caller
        // once, in the result.
        _db.RefreshTokens.Add(new RefreshToken(
            user.Id,
            _tokenService.HashToken(tokens.RefreshToken),
            DateTimeOffset.UtcNow.AddDays(30),
            _currentUser.IpAddress,
            request.DeviceInfo));
        // This one save commits the success log row, the RecordSuccessfulLogin changes and the
        // refresh token together.
        await _db.SaveChangesAsync(cancellationToken);

        return new AuthResultDto(
            user.Id,
            user.FullName,
            user.Email,
            tokens.AccessToken,
            tokens.RefreshToken,
            tokens.AccessTokenExpiresAtUtc,
            roleNames,
            permissions,
            user.PartyLedgerId,
            partyType,
            user.MustResetPassword,
            activeCompanyId,
            allowedReportKeys,
            resolvedAccess.Policies,
            (IReadOnlyCollection<string>)resolvedAccess.AllowedVoucherCategories);
    }

    /// <summary>Ceiling-minutes lockout copy.</summary>
    private static string LockedMessage(ApplicationUser user)
    {
        // The remaining time is rounded up and kept at least 1. For example, 30 seconds reads "1
        // minute", 61 seconds reads "2 minutes", and zero or negative never reads "0 minutes".
        int minutes = Math.Max(1, (int)Math.Ceiling(user.LockoutRemaining.TotalMinutes));
        return $"Too many wrong passwords - this sign-in is locked for {minutes} "
             + $"minute{(minutes == 1 ? "" : "s")}. It opens by itself; then type the password "
             + "carefully (Caps Lock off). Forgotten it? Use the password recovery link on "
             + "the sign-in screen.";
    }

    /// <summary>The instant of the user's last FAILED attempt (null when none).</summary>
    private async Task<DateTimeOffset?> LastFailureAsync(Guid userId, CancellationToken cancellationToken)
    {
        // Projected so no entity materializes.
        var last = await _db.LoginHistories.AsNoTracking()
            .Where(h => h.UserId == userId)
            .OrderByDescending(h => h.AttemptedAtUtc)
            .Select(h => new { h.WasSuccessful, h.AttemptedAtUtc })
            .FirstOrDefaultAsync(cancellationToken);
        // When the latest entry is a success, the result is null, so failures before a successful
        // sign-in play no part in the lockout counter.
        return last is { WasSuccessful: false } ? last.AttemptedAtUtc : null;
    }

    private void LogAttempt(Guid? userId, string email, bool success, string? reason)
    {
        _db.LoginHistories.Add(new LoginHistory(userId, email, success, reason, _currentUser.IpAddress, null));
    }

    /// <summary>
    /// A party that still has to replace the starter password may also sign in with the
    /// last four digits of their mobile number.
    /// </summary>
    private static bool DefaultPinMatches(ApplicationUser user, string password)
    {
        // The PIN is accepted only for party logins that still carry the must-reset flag. After a
        // password change it no longer works.
        if (user.PartyLedgerId is null || !user.MustResetPassword)
            return false;

        string phone10 = PhoneNumbers.Last10(user.PhoneNumber);
        // Last10 can return fewer than four characters for a short or missing number, and this
        // length guard keeps the range from throwing.
        return phone10.Length >= 4 && password == phone10[^4..];
    }

    /// <summary>
    /// The trimmed retry runs only when trimming changes the input and leaves something. A
    /// whitespace-only password is never tried as empty.
    /// </summary>
    private bool ProvesPassword(ApplicationUser user, string password)
    {
        // Also accepts the password with surrounding whitespace removed.
        return _passwordHasher.Verify(password, user.PasswordHash)
            || DefaultPinMatches(user, password)
            || (password.Trim() != password && password.Trim().Length > 0
                && _passwordHasher.Verify(password.Trim(), user.PasswordHash));
    }

    /// <summary>
    /// Picks among accounts the identifier cannot tell apart: the one account not locked out whose
    /// <see cref="ProvesPassword"/> passes wins. When none passes, the failed attempt is
    /// counted against every candidate and the sign-in is refused; when several pass, the
    /// sign-in is refused as ambiguous. Never guesses between two signers.
    /// </summary>
    private async Task<ApplicationUser> ChooseByPasswordAsync(
        IReadOnlyList<ApplicationUser> pool,
        string password,
        string identifier,
        CancellationToken cancellationToken)
    {
        // Locked-out accounts are excluded, so a matching password never selects a locked account.
        var pinMatches = pool.Where(u => !u.IsLockedOut && ProvesPassword(u, password)).ToList();
        if (pinMatches.Count == 1)
        {
            return pinMatches[0];
        }

        if (pinMatches.Count == 0)
        {
            // The password proved none of the accounts and there is no way to tell which one was
            // meant, so the failure is charged to every candidate.
            foreach (var candidate in pool)
                candidate.RegisterFailedLoginAttempt(await LastFailureAsync(candidate.Id, cancellationToken));
            LogAttempt(null, identifier, false, "Invalid password (identifier matches more than one account)");
            await _db.SaveChangesAsync(cancellationToken);
            throw new UnauthorizedAccessException("Invalid credentials. Please verify your Email/Username/Mobile and Password/PIN.");
        }

        // Two or more accounts accept this password. Picking either could sign someone into
        // another person's account, so the sign-in is refused.
        LogAttempt(null, identifier, false, "Ambiguous identifier - matches more than one account");
        await _db.SaveChangesAsync(cancellationToken);
        throw new UnauthorizedAccessException(
            "This login can't be uniquely identified. Please contact your administrator - a duplicate phone number or email most likely needs to be corrected on one of the accounts.");
    }

    /// <summary>
    /// The shared self-service role. One per party type, never per party: the permissions a
    /// party has are granted by putting them in this role, so creating a role per party would
    /// mean editing every party one at a time.
    /// </summary>
    private async Task<ApplicationRole> GetOrCreatePartyRoleAsync(bool isVendor, CancellationToken cancellationToken)
    {
        string roleName = isVendor ? "PartyVendor" : "PartyCustomer";
        var role = await _db.Roles.FirstOrDefaultAsync(r => r.Name == roleName, cancellationToken);
        if (role is not null)
        {
            return role;
        }

        role = new ApplicationRole(
            roleName,
            isVendor ? "Vendor self-service portal role" : "Customer self-service portal role",
            isSystemDefined: false);
        role.GrantPermission("Party.Portal.View");
        role.GrantPermission("Party.Portal.ViewLedger");
        role.GrantPermission("Party.Portal.MakePayment");
        if (!isVendor)
        {
            role.GrantPermission("Party.Portal.PlaceOrder");
        }
        _db.Roles.Add(role);
        try
        {
            await _db.SaveChangesAsync(cancellationToken);
            return role;
        }
        catch (DbUpdateException)
        {
            // Another login created the role between the lookup above and the save:
            // drop the failed insert and use the stored role.
            DiscardPendingInserts();
            // The role is read back after the failed insert. If it still cannot be found, the
            // failure is not a name clash and surfaces as an error.
            return await _db.Roles.FirstOrDefaultAsync(r => r.Name == roleName, cancellationToken)
                   ?? throw new InvalidOperationException($"The '{roleName}' role could not be created.");
        }
    }

    /// <summary>
    /// Drops the rows a failed save left in the change tracker, leaving the persisted
    /// ones tracked as-is.
    /// </summary>
    private void DiscardPendingInserts()
    {
        // The entries are copied to a list first, because detaching changes the tracker while it
        // is being enumerated.
        foreach (var entry in _db.ChangeTracker.Entries().Where(e => e.State == EntityState.Added).ToList())
        {
            entry.State = EntityState.Detached;
        }
    }

    /// <summary>
    /// The login's email: the first free one of the party's own address (when it is a usable
    /// one) and two addresses derived from the mobile number and ledger, with a unique
    /// address as the last resort.
    /// </summary>
    private async Task<string> ChoosePartyEmailAsync(Ledger ledger, string phone10, CancellationToken cancellationToken)
    {
        var options = new List<string>();
        string? own = ledger.Email?.Trim();
        // The party's own address is offered only when it is non-blank, contains '@' and is at
        // most 200 characters.
        if (!string.IsNullOrWhiteSpace(own) && own!.Length <= 200 && own.Contains('@'))
        {
            options.Add(own);
        }
        options.Add($"{phone10}@customer.branorel.local");
        // Including the ledger id keeps two ledgers that share a mobile from competing for the
        // same derived address.
        options.Add($"{phone10}.{ledger.Id:N}@customer.branorel.local");

        foreach (string option in options)
        {
            string normalized = option.ToUpperInvariant();
            if (!await _db.Users.AnyAsync(u => u.NormalizedEmail == normalized, cancellationToken))
            {
                return option;
            }
        }

        // The fresh Guid makes this address unique even when all three options are taken.
        return $"{phone10}.{ledger.Id:N}.{Guid.NewGuid():N}@customer.branorel.local";
    }

    /// <summary>
    /// Creates the login a self-service party uses to sign in with their mobile number and
    /// the starter PIN, or returns the login already linked to the ledger.
    /// </summary>
    /// <remarks>
    /// Serialised per ledger; when a concurrent request saved a login first, that login is
    /// read back and returned instead.
    /// </remarks>
    private async Task<(ApplicationUser User, bool Created)> ProvisionPartyUserAsync(
        Ledger ledger,
        string phone10,
        string defaultPin,
        CancellationToken cancellationToken)
    {
        // The gate only serialises requests within this process. Requests from other processes are
        // covered by the DbUpdateException path below.
        var gate = ProvisionGates.GetOrAdd(ledger.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            // The check is repeated inside the gate, because a request that waited here may find
            // the login the previous holder created.
            var existingLogin = await FindLinkedUserAsync(ledger.Id, cancellationToken);
            if (existingLogin is not null)
            {
                return (existingLogin, false);
            }

            // Classify the party as customer or vendor by its account group.
            var groups = await _db.AccountGroups.AsNoTracking()
                .Where(g => g.CompanyId == ledger.CompanyId)
                .ToListAsync(cancellationToken);
            bool isVendor = PartyTypeResolver.Resolve(ledger.AccountGroupId, groups) == "Vendor";

            var partyRole = await GetOrCreatePartyRoleAsync(isVendor, cancellationToken);
            string email = await ChoosePartyEmailAsync(ledger, phone10, cancellationToken);

            // The PIN is stored hashed, with must-reset set, so DefaultPinMatches also accepts the
            // PIN until the party changes it.
            var user = new ApplicationUser(
                ledger.Name,
                email,
                _passwordHasher.Hash(defaultPin),
                ledger.Id,
                phone10,
                mustResetPassword: true);
            user.AssignRole(partyRole.Id);
            user.GrantCompanyAccess(ledger.CompanyId);
            _db.Users.Add(user);
            try
            {
                await _db.SaveChangesAsync(cancellationToken);
                return (user, true);
            }
            catch (DbUpdateException)
            {
                // A race that slips past the gate must not fail the login: use the row
                // the other request created instead.
                DiscardPendingInserts();
                var raceWinner = await FindLinkedUserAsync(ledger.Id, cancellationToken);
                return raceWinner is not null
                    ? (raceWinner, false)
                    : throw new UnauthorizedAccessException(
                        "We couldn't set up this login automatically. Please try again in a moment, or ask your administrator to create your login.");
            }
        }
        finally
        {
            // Releasing in finally means a throw or cancellation after the wait never leaves the
            // ledger's gate held.
            gate.Release();
        }
    }

    /// <summary>
    /// The oldest login attached to a party ledger.
    /// </summary>
    private Task<ApplicationUser?> FindLinkedUserAsync(Guid ledgerId, CancellationToken cancellationToken)
    {
        // Ordering by creation time makes repeated lookups return the same login when a ledger has
        // more than one.
        return _db.Users.Include(u => u.UserRoles).Include(u => u.CompanyAccess)
            .Where(u => u.PartyLedgerId == ledgerId)
            .OrderBy(u => u.CreatedAtUtc)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
