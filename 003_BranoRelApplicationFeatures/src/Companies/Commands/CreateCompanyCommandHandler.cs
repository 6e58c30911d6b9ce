/*
 * Creates a company from a MediatR request and returns its DTO with secrets masked. A group
 * request goes down a separate path: the name and member companies are checked, every feature is
 * switched off, members are linked, and nothing is seeded. A regular request first rejects a
 * duplicate name. It then adds the company and seeds the account groups, whose name lookup the
 * ledger and starter-master steps depend on. After that come voucher types, print layouts, print
 * profiles and message templates, then the optional admin user. Both paths grant the calling user
 * access and finish with one SaveChangesAsync in the handler.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.GroupCompanies;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Companies.Commands;

/// <summary>
/// Handles CreateCompanyCommand. Handle decides between the group path and the regular path, and
/// the private seeders only add entities to the context without saving.
/// </summary>
public class CreateCompanyCommandHandler : IRequestHandler<CreateCompanyCommand, CompanyDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICompanyMapper _mapper;
    private readonly IPasswordHasher _passwordHasher;
    private readonly ICurrentUserService _currentUserService;

    /// <summary>
    /// Every dependency is injected. The password hasher is used only when an admin user is
    /// provisioned, and the current-user service supplies the id that receives access.
    /// </summary>
    public CreateCompanyCommandHandler(
        IApplicationDbContext db,
        ICompanyMapper mapper,
        IPasswordHasher passwordHasher,
        ICurrentUserService currentUserService)
    {
        _db = db;
        _mapper = mapper;
        _passwordHasher = passwordHasher;
        _currentUserService = currentUserService;
    }

    /// <summary>
    /// Both paths return the DTO only after SaveChangesAsync completes. A duplicate-name
    /// ValidationException is thrown before anything is added to the context.
    /// </summary>
    public async Task<CompanyDto> Handle(CreateCompanyCommand request, CancellationToken cancellationToken)
    {
        // Group company: a consolidation shell over member companies. Different rules (no
        // admin user / seeding), so it gets its own path.
        if (request.IsGroup)
        {
            return await CreateGroupAsync(request, cancellationToken);
        }

        // The name is trimmed once and reused for the duplicate check and the new record, so "
        // Acme " is stored and compared as "Acme".
        var requestedName = request.Name.Trim();

        // Reject a duplicate company name (case-insensitive).
        var existing = await _db.Companies.AnyAsync(
            c => c.Name.ToLower() == requestedName.ToLower(), cancellationToken);
        // The lookup lower-cases both sides, so "ACME Traders" collides with an existing "acme
        // traders". The exception leaves the context untouched.
        if (existing)
        {
            throw new ValidationException(
                $"A company named '{requestedName}' already exists. Choose a different name, or open the existing company from the Companies page.");
        }

        // 1. Create the Company master record
        var company = new Company(requestedName, request.BooksBeginningFrom, request.CurrentFinancialYearFrom);
        // Seven flags are passed by position, in this order: GST, TDS, TCS, payroll, cost centres,
        // batch tracking, multi-currency.
        company.ConfigureFeatures(request.IsGstEnabled, request.IsTdsEnabled, request.IsTcsEnabled,
            request.IsPayrollEnabled, request.IsCostCentresEnabled, request.IsBatchTrackingEnabled,
            request.IsMultiCurrencyEnabled);

        // The company is added before any seeding, and every seeder reads company.Id for its
        // foreign keys.
        _db.Companies.Add(company);

        // 2. Seed the 28 fixed primary account groups (Tally's reserved spine)
        var accountGroupsByName = SeedSystemAccountGroups(company.Id);

        // 3. Seed default ledgers (Cash, P&L A/c, Sales Account, Purchase Account)
        SeedSystemLedgers(company.Id, accountGroupsByName);

        // 4. Seed the standard voucher types, numbered automatically from 1.
        SeedSystemVoucherTypes(company.Id);

        // 5. Optionally seed editable starter masters (beginner companies get a complete ledger tree).
        if (request.AddStarterMasters)
        {
            // Starter masters get the same group dictionary that was seeded above, so this step
            // must come after SeedSystemAccountGroups.
            CompanyStarterMasters.AddToNewCompany(_db, company, accountGroupsByName);
        }

        // 6. Print designer — seed the sample bill/report layouts for this company.
        BranoRel.Application.Features.Designer.Layouts.PrintLayoutSamples.AddToNewCompany(_db, company.Id);

        // 7. Default print profiles — first-run printing works
        //    without a trip to Print Settings.
        BranoRel.Application.Features.Printing.Common.DefaultPrintProfiles.AddToNewCompany(
            _db, company.Id);

        // 8. Seed the default message templates.
        _db.MessageTemplates.AddRange(
            BranoRel.Application.Features.Notifications.Queries.GetMessageTemplatesQueryHandler
                .GetDefaultSeedTemplates(company.Id));

        // 9. Create the optional company-specific administrator.
        if (request.CreateAdminUser && !string.IsNullOrWhiteSpace(request.AdminPassword))
        {
            // This runs only when CreateAdminUser is set and the password is not blank or
            // whitespace. Asking for an admin with an empty password creates no admin user and
            // raises no error.
            await CompanyAdminUser.ProvisionAsync(
                _db,
                _passwordHasher,
                company.Id,
                new CompanyAdminRequest(
                    request.AdminFullName,
                    request.AdminEmail,
                    request.AdminPhone,
                    request.AdminPassword,
                    request.AdminSecurityQuestion,
                    request.AdminSecurityAnswer),
                cancellationToken);
        }

        // 10. Grant the creator access to the new company
        if (_currentUserService.UserId.HasValue)
        {
            // CompanyAccess is included so that the Any check below runs against the user's loaded
            // access rows.
            var creatingUser = await _db.Users
                .Include(u => u.CompanyAccess)
                .FirstOrDefaultAsync(u => u.Id == _currentUserService.UserId.Value, cancellationToken);

            // An unknown user id skips the grant silently. The Any check stops the same company
            // from being granted twice.
            if (creatingUser != null && !creatingUser.CompanyAccess.Any(ca => ca.CompanyId == company.Id))
            {
                creatingUser.GrantCompanyAccess(company.Id);
            }
        }

        // Every entity added in Handle and by the seeding helpers is written by this one call.
        await _db.SaveChangesAsync(cancellationToken);

        // Secrets are masked on the mapped DTO before it leaves the handler.
        return _mapper.ToDto(company).WithMaskedSecrets();
    }

    // ── Group company ──────────────────────────────────────────────────────────────
    private async Task<CompanyDto> CreateGroupAsync(CreateCompanyCommand request, CancellationToken cancellationToken)
    {
        // The group path trims the name the same way but checks availability through
        // GroupCompanyRules instead of the inline lookup in Handle.
        var name = request.Name.Trim();
        await GroupCompanyRules.EnsureNameFreeAsync(_db, name, null, cancellationToken);
        // The validated member ids returned here are the ones linked to the group further down.
        var memberIds = await GroupCompanyRules.ValidateMembersAsync(
            _db, _currentUserService, request.GroupMemberCompanyIds, null, new HashSet<Guid>(), cancellationToken);

        // A group holds reports only — strip every transaction feature and never seed.
        var group = new Company(name, request.BooksBeginningFrom, request.CurrentFinancialYearFrom);
        // All seven feature flags are false, so a group company has none of the transaction
        // features a regular company may enable.
        group.ConfigureFeatures(false, false, false, false, false, false, false);
        // MarkAsGroup is what distinguishes this record from a regular company with every feature
        // turned off.
        group.MarkAsGroup();
        _db.Companies.Add(group);
        // Member links use group.Id, which is read after the group is added to the context.
        GroupCompanyRules.AddMembers(_db, group.Id, memberIds);

        // Grant the creator access, mirroring the regular-create path.
        if (_currentUserService.UserId.HasValue)
        {
            // This is the same lookup, guard and grant as in Handle, applied to the group's id.
            var creatingUser = await _db.Users
                .Include(u => u.CompanyAccess)
                .FirstOrDefaultAsync(u => u.Id == _currentUserService.UserId.Value, cancellationToken);
            if (creatingUser != null && !creatingUser.CompanyAccess.Any(ca => ca.CompanyId == group.Id))
            {
                creatingUser.GrantCompanyAccess(group.Id);
            }
        }

        // The group, its member links and any access grant are persisted together here. No account
        // groups, ledgers or voucher types are seeded for a group.
        await _db.SaveChangesAsync(cancellationToken);
        return _mapper.ToDto(group).WithMaskedSecrets();
    }

    /// <summary>
    /// Builds the 28 system account groups in array order: 12 liability, 10 asset, 3 income and 3
    /// expense. A child resolves its parent through byName[parentName], so each parent must appear
    /// earlier in the array or the indexer throws KeyNotFoundException. For example, "Bank OD A/c"
    /// finds "Loans (Liability)" on the row just above it. The returned dictionary is what
    /// SeedSystemLedgers and the starter masters look groups up in.
    /// </summary>
    private Dictionary<string, AccountGroup> SeedSystemAccountGroups(Guid companyId)
    {
        // Tally's fixed 28-group "Primary Groups" tree, parents listed before children.
        // (Name, Nature, NormalBalance, DefaultCanBeSubGrouped, ParentName)
        var skeleton = new (string Name, GroupNature Nature, BalanceType NormalBalance, bool CanSubGroup, string? Parent)[]
        {
            ("Capital Account",        GroupNature.Liability, BalanceType.Credit, false, null),
            ("Reserves & Surplus",     GroupNature.Liability, BalanceType.Credit, false, "Capital Account"),
            ("Loans (Liability)",      GroupNature.Liability, BalanceType.Credit, false, null),
            ("Bank OD A/c",            GroupNature.Liability, BalanceType.Credit, false, "Loans (Liability)"),
            ("Secured Loans",          GroupNature.Liability, BalanceType.Credit, false, "Loans (Liability)"),
            ("Unsecured Loans",        GroupNature.Liability, BalanceType.Credit, false, "Loans (Liability)"),
            ("Current Liabilities",    GroupNature.Liability, BalanceType.Credit, false, null),
            ("Sundry Creditors",       GroupNature.Liability, BalanceType.Credit, false, "Current Liabilities"),
            ("Duties & Taxes",         GroupNature.Liability, BalanceType.Credit, false, "Current Liabilities"),
            ("Provisions",             GroupNature.Liability, BalanceType.Credit, false, "Current Liabilities"),
            ("Suspense A/c",           GroupNature.Liability, BalanceType.Credit, false, null),
            ("Branch / Divisions",     GroupNature.Liability, BalanceType.Credit, false, null),
            ("Fixed Assets",           GroupNature.Asset, BalanceType.Debit, false, null),
            ("Investments",            GroupNature.Asset, BalanceType.Debit, false, null),
            ("Current Assets",         GroupNature.Asset, BalanceType.Debit, false, null),
            ("Sundry Debtors",         GroupNature.Asset, BalanceType.Debit, false, "Current Assets"),
            ("Cash-in-Hand",           GroupNature.Asset, BalanceType.Debit, false, "Current Assets"),
            ("Bank Accounts",          GroupNature.Asset, BalanceType.Debit, false, "Current Assets"),
            ("Deposits (Asset)",       GroupNature.Asset, BalanceType.Debit, false, "Current Assets"),
            ("Loans & Advances (Asset)", GroupNature.Asset, BalanceType.Debit, false, "Current Assets"),
            ("Stock-in-Hand",          GroupNature.Asset, BalanceType.Debit, false, "Current Assets"),
            ("Misc. Expenses (ASSET)", GroupNature.Asset, BalanceType.Debit, false, null),
            ("Sales Accounts",         GroupNature.Income, BalanceType.Credit, true, null),
            ("Direct Incomes",         GroupNature.Income, BalanceType.Credit, true, null),
            ("Indirect Incomes",       GroupNature.Income, BalanceType.Credit, false, null),
            ("Purchase Accounts",      GroupNature.Expense, BalanceType.Debit, true, null),
            ("Direct Expenses",        GroupNature.Expense, BalanceType.Debit, true, null),
            ("Indirect Expenses",      GroupNature.Expense, BalanceType.Debit, false, null),
        };

        // The comparison is ordinal and case-sensitive, so callers must use the exact spelling,
        // such as "Cash-in-Hand" rather than "cash-in-hand".
        var byName = new Dictionary<string, AccountGroup>(StringComparer.Ordinal);
        foreach (var (name, nature, normalBalance, canSubGroup, parentName) in skeleton)
        {
            // The CanSubGroup column is passed as affectsGrossProfit. It is true only for Sales
            // Accounts, Direct Incomes, Purchase Accounts and Direct Expenses, and false for all
            // other groups.
            var group = new AccountGroup(
                companyId,
                name,
                nature,
                normalBalance,
                parentGroupId: parentName is null ? (Guid?)null : byName[parentName].Id,
                isSystemDefined: true,
                affectsGrossProfit: canSubGroup);

            _db.AccountGroups.Add(group);
            // A repeated name would overwrite the earlier entry. Every name in the skeleton is
            // distinct.
            byName[name] = group;
        }

        return byName;
    }

    /// <summary>
    /// Each ledger is added only if its group name is present. With the dictionary from
    /// SeedSystemAccountGroups, all four are found, giving Cash, Profit &amp; Loss A/c, Sales
    /// Account and Purchase Account, each with a zero opening balance.
    /// </summary>
    private void SeedSystemLedgers(Guid companyId, Dictionary<string, AccountGroup> accountGroupsByName)
    {
        if (accountGroupsByName.TryGetValue("Cash-in-Hand", out var cashGroup))
        {
            // Cash sits under Cash-in-Hand with a debit balance type, matching that group's normal
            // balance.
            _db.Ledgers.Add(new Ledger(companyId, "Cash", cashGroup.Id, 0m, BalanceType.Debit));
        }

        if (accountGroupsByName.TryGetValue("Capital Account", out var capitalGroup))
        {
            // The Profit & Loss ledger is placed under Capital Account with a credit balance type.
            _db.Ledgers.Add(new Ledger(companyId, "Profit & Loss A/c", capitalGroup.Id, 0m, BalanceType.Credit));
        }

        // Sales and Purchase ledgers — seeded so a new company is usable on day 1,
        // like Cash + P&L A/c.
        if (accountGroupsByName.TryGetValue("Sales Accounts", out var salesGroup))
        {
            _db.Ledgers.Add(new Ledger(companyId, "Sales Account", salesGroup.Id, 0m, BalanceType.Credit));
        }
        if (accountGroupsByName.TryGetValue("Purchase Accounts", out var purchaseGroup))
        {
            _db.Ledgers.Add(new Ledger(companyId, "Purchase Account", purchaseGroup.Id, 0m, BalanceType.Debit));
        }
    }

    // Standard Tally vocabulary. Every type is system-flagged and numbered automatically
    // from 1 with its own default prefix.
    private void SeedSystemVoucherTypes(Guid companyId)
    {
        // There are 23 voucher types, and each tuple pairs a display name with its base category
        // and a distinct number prefix. For example, Sales uses "INV/" and Receipt Note uses
        // "GRN/".
        var types = new (string Name, VoucherCategory Base, string Prefix)[]
        {
            ("Payment", VoucherCategory.Payment, "PAY/"),
            ("Receipt", VoucherCategory.Receipt, "RCP/"),
            ("Contra", VoucherCategory.Contra, "CNT/"),
            ("Journal", VoucherCategory.Journal, "JRN/"),
            ("Sales", VoucherCategory.Sales, "INV/"),
            ("Purchase", VoucherCategory.Purchase, "PUR/"),
            ("Debit Note", VoucherCategory.DebitNote, "DN/"),
            ("Credit Note", VoucherCategory.CreditNote, "CN/"),
            ("Sales Order", VoucherCategory.SalesOrder, "SO/"),
            ("Purchase Order", VoucherCategory.PurchaseOrder, "PO/"),
            ("Delivery Note", VoucherCategory.DeliveryNote, "DC/"),
            ("Receipt Note", VoucherCategory.ReceiptNote, "GRN/"),
            ("Stock Journal", VoucherCategory.StockJournal, "STK/"),
            ("Manufacturing Journal", VoucherCategory.ManufacturingJournal, "MFG/"),
            ("Physical Stock", VoucherCategory.PhysicalStock, "PHY/"),
            ("Job Work In Order", VoucherCategory.JobWorkIn, "JWI/"),
            ("Job Work Out Order", VoucherCategory.JobWorkOut, "JWO/"),
            ("Rejections In", VoucherCategory.RejectionIn, "RJI/"),
            ("Rejections Out", VoucherCategory.RejectionOut, "RJO/"),
            ("Material In", VoucherCategory.MaterialIn, "MATIN/"),
            ("Material Out", VoucherCategory.MaterialOut, "MATOUT/"),
            ("Reversing Journal", VoucherCategory.ReversingJournal, "RJ/"),
            ("Memorandum", VoucherCategory.Memorandum, "MEMO/"),
        };

        foreach (var (name, baseType, prefix) in types)
        {
            // Each type is created as system-defined for this company, and its numbering is
            // configured before the type is added to the context.
            var vt = new VoucherType(companyId, name, baseType, isSystemDefined: true);
            // Automatic numbering from 1, four digits, with the type's own prefix.
            vt.ConfigureNumbering(VoucherNumberingMethod.Automatic, prefix, null, true,
                startingNumber: 1, numberWidth: 4, fillWithZero: true);
            _db.VoucherTypes.Add(vt);
        }
    }
}
