/*
 * Permanently deletes a company and the rows tied to it in many tables, after re-checking the
 * credentials of an active Owner account. The handler first resolves exactly one Owner from the
 * entered name, refuses locked accounts, and verifies the password, recording a failure on the
 * account. It then raises the command timeout and, inside the provider's execution strategy and a
 * single transaction, removes child rows before their parents. Flat tables go through bulk
 * deletes, rows reachable only through a parent go through raw joined SQL, users get tracked
 * updates, and the company row is removed last. The saved timeout is put back whatever the
 * outcome.
 */
using System.Linq;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Domain.Entities.Accounting;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
namespace BranoRel.Application.Features.Companies.Commands;

/// <summary>
/// Handles DeleteCompanyCommand through MediatR; every failure surfaces as an exception, and the
/// only result this handler builds reports success.
/// </summary>
public class DeleteCompanyCommandHandler : IRequestHandler<DeleteCompanyCommand, DeleteCompanyResultDto>
{
    /// <summary>
    /// Both the bulk deletes and the change-tracked saves go through this context, so they all join
    /// the transaction opened on its Database facade.
    /// </summary>
    private readonly IApplicationDbContext _db;
    /// <summary>
    /// Compares the entered password with the matched Owner's stored hash.
    /// </summary>
    private readonly IPasswordHasher _passwordHasher;

    public DeleteCompanyCommandHandler(IApplicationDbContext db, IPasswordHasher passwordHasher)
    {
        _db = db;
        _passwordHasher = passwordHasher;
    }

    public async Task<DeleteCompanyResultDto> Handle(DeleteCompanyCommand request, CancellationToken cancellationToken)
    {
        // Trims the input once, then derives a lower-case form for the e-mail and full-name
        // comparisons and an upper-case form for NormalizedEmail. Example: " Admin " becomes
        // "Admin", "admin" and "ADMIN".
        var cleanInput = request.OwnerUsername.Trim();
        var cleanInputLower = cleanInput.ToLowerInvariant();
        var normalizedEmail = cleanInput.ToUpperInvariant();

        // Every role named exactly "Owner" is collected, because more than one role row may carry
        // that name; EF Core turns the later Contains test into an IN list. If the list is empty,
        // no user can match.
        var ownerRoleIds = await _db.Roles
            .Where(r => r.Name == "Owner")
            .Select(r => r.Id)
            .ToListAsync(cancellationToken);

        // A user qualifies when active, holding an Owner role, and matching by normalized e-mail,
        // lower-cased e-mail, lower-cased full name or e-mail local part. Example: input "admin"
        // matches an e-mail starting "admin@" through the last test, since "admin" + "@" is a
        // prefix of it.
        var matchingOwners = await _db.Users
            .Include(u => u.UserRoles)
            .Where(u => u.IsActive &&
                        u.UserRoles.Any(ur => ownerRoleIds.Contains(ur.RoleId)) &&
                        (u.NormalizedEmail == normalizedEmail || 
                         u.Email.ToLower() == cleanInputLower ||
                         u.FullName.ToLower() == cleanInputLower ||
                         u.Email.ToLower().StartsWith(cleanInputLower + "@")))
            .ToListAsync(cancellationToken);

        // Zero matches and several matches (such as two Owners sharing a full name) are both
        // refused, with the same wording as a wrong password, so the reply does not show which
        // check failed.
        if (matchingOwners.Count != 1)
        {
            throw new ValidationException("Owner username or password is incorrect. Company deletion aborted.");
        }

        var owner = matchingOwners[0];

        // Lockout is checked before the password, so a locked account is refused even with the
        // correct password and no further failed attempt is recorded.
        if (owner.IsLockedOut)
        {
            throw new ValidationException("This Owner account is temporarily locked after repeated failed attempts. Try again later.");
        }

        if (!_passwordHasher.Verify(request.OwnerPassword, owner.PasswordHash))
        {
            // The failed attempt is recorded on the tracked user and saved here, before the throw,
            // because no later save in this method would run to persist it.
            owner.RegisterFailedLoginAttempt();
            await _db.SaveChangesAsync(cancellationToken);
            throw new ValidationException("Owner username or password is incorrect. Company deletion aborted.");
        }

        // The company is looked up only after the Owner passes, so NotFoundException reaches only
        // verified callers. IgnoreQueryFilters lets rows hidden by global filters still be found,
        // and this same entity is the one removed at the end.
        var company = await _db.Companies
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);

        if (company is null)
        {
            // Thrown before the timeout is changed, so the finally block below plays no part in
            // this path.
            throw new BranoRel.Shared.Exceptions.NotFoundException("Company", request.CompanyId);
        }

        // Id and name are copied out before deletion so the result can still be built once the
        // company entity has been removed.
        var companyId = company.Id;
        var companyName = company.Name;

        // On the PostgreSQL stand-in the joined deletes below are written with USING (no DELETE alias FROM/JOIN there).
        var postgreSql = _db.Database.ProviderName == "Npgsql.EntityFrameworkCore.PostgreSQL";

        // The saved timeout may be null, meaning the provider default. The raised value applies to
        // every command this context sends during the deletion, including each bulk delete and raw
        // SQL statement.
        var originalTimeout = _db.Database.GetCommandTimeout();
        _db.Database.SetCommandTimeout(600); // 10 minutes for heavy deletion

        try
        {
            // With a retrying strategy, EF Core refuses a user-opened transaction outside
            // ExecuteAsync. On a transient failure the whole lambda runs again from the first
            // delete, inside a fresh transaction.
            var strategy = _db.Database.CreateExecutionStrategy();
            await strategy.ExecuteAsync(async () =>
            {
                // The raw SQL, the ExecuteDeleteAsync calls and both SaveChangesAsync calls below
                // all run in this transaction, so a failure at any step leaves the company and its
                // data unchanged.
                using var transaction = await _db.Database.BeginTransactionAsync(cancellationToken);
                // The inner try rolls the transaction back explicitly before the exception leaves
                // the strategy lambda.
                try
                {
                // 1. Directly delete independent/sibling tables (with no multi-table join issues)
                await _db.Notifications.IgnoreQueryFilters().Where(n => n.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                // Each ExecuteDeleteAsync sends one set-based DELETE straight to the database,
                // bypassing the change tracker. Rows are matched only on their own CompanyId, and
                // IgnoreQueryFilters makes filtered-out rows go as well.
                await _db.PaymentProposals.IgnoreQueryFilters().Where(p => p.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.PaymentApprovalSettings.IgnoreQueryFilters().Where(p => p.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.PartyFavoriteItems.IgnoreQueryFilters().Where(f => f.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.PartyOrderSettings.IgnoreQueryFilters().Where(s => s.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.LedgerStockValueEntries.IgnoreQueryFilters().Where(e => e.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.RewardPointsGpTierBands.IgnoreQueryFilters().Where(b => b.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.RewardPointsInvoiceGpTierBands.IgnoreQueryFilters().Where(b => b.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.RewardPointsPriceListRates.IgnoreQueryFilters().Where(r => r.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.Salesmen.IgnoreQueryFilters().Where(s => s.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.OrderPayments.IgnoreQueryFilters().Where(p => p.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.OrderCheckouts.IgnoreQueryFilters().Where(c => c.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.VoucherQuotations.IgnoreQueryFilters().Where(q => q.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.QuotationTermTemplates.IgnoreQueryFilters().Where(t => t.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.QuotationSettings.IgnoreQueryFilters().Where(q => q.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.StaffNotifications.IgnoreQueryFilters().Where(n => n.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.BankStatementLines.IgnoreQueryFilters().Where(l => l.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.Vehicles.IgnoreQueryFilters().Where(v => v.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.Drivers.IgnoreQueryFilters().Where(d => d.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.RewardPointsRedemptionSlabs.IgnoreQueryFilters().Where(r => r.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.PrintLayouts.IgnoreQueryFilters().Where(l => l.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.CustomReports.IgnoreQueryFilters().Where(r => r.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.RouteCollections.IgnoreQueryFilters().Where(r => r.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.LoadSheets.IgnoreQueryFilters().Where(s => s.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.DispatchLocations.IgnoreQueryFilters().Where(r => r.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.SalesRoutes.IgnoreQueryFilters().Where(r => r.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.SupplierSchemes.IgnoreQueryFilters().Where(s => s.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.GstTaxRates.IgnoreQueryFilters().Where(r => r.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.CashDayCloses.IgnoreQueryFilters().Where(c => c.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.CashierShifts.IgnoreQueryFilters().Where(s => s.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.BalanceConfirmations.IgnoreQueryFilters().Where(c => c.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.ServiceJobs.IgnoreQueryFilters().Where(j => j.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.GpPlHeadConfigurations.IgnoreQueryFilters().Where(g => g.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.CashDenominations.IgnoreQueryFilters().Where(c => c.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.MessageTemplates.IgnoreQueryFilters().Where(m => m.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.ReportConfigurations.IgnoreQueryFilters().Where(r => r.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.PaymentGatewayOrders.IgnoreQueryFilters().Where(p => p.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.RewardPointTransactions.IgnoreQueryFilters().Where(r => r.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.RewardPointsSettings.IgnoreQueryFilters().Where(s => s.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.Offers.IgnoreQueryFilters().Where(o => o.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.EInvoiceRecords.IgnoreQueryFilters().Where(e => e.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.EWayBillRecords.IgnoreQueryFilters().Where(e => e.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);

                // 2. Voucher sub-tables & Vouchers
                if (postgreSql)
                {
                    // Allocations have no company column used here and are reached through
                    // VoucherLines and Vouchers. The PostgreSQL form lists those tables in USING
                    // and joins them in WHERE, quoting identifiers to keep their mixed-case names.
                    // The interpolated companyId is sent as a parameter, not spliced into the
                    // text.
                    await _db.Database.ExecuteSqlInterpolatedAsync($@"
                        DELETE FROM ""BillAllocations"" ba
                        USING ""VoucherLines"" vl, ""Vouchers"" v
                        WHERE ba.""VoucherLineId"" = vl.""Id"" AND vl.""VoucherId"" = v.""Id"" AND v.""CompanyId"" = {companyId}", cancellationToken);
                }
                else
                {
                // The DELETE alias FROM ... INNER JOIN form of the same delete, taken for any
                // provider other than Npgsql.
                await _db.Database.ExecuteSqlInterpolatedAsync($@"
                        DELETE ba 
                        FROM BillAllocations ba 
                        INNER JOIN VoucherLines vl ON ba.VoucherLineId = vl.Id 
                        INNER JOIN Vouchers v ON vl.VoucherId = v.Id 
                        WHERE v.CompanyId = {companyId}", cancellationToken);
                }

                // Order matters in this chain: allocations go first because their delete finds
                // rows through VoucherLines, which must still exist at that point. Item lines and
                // lines then go before the Vouchers they join to.
                if (postgreSql)
                {
                    await _db.Database.ExecuteSqlInterpolatedAsync($@"
                        DELETE FROM ""VoucherItemLines"" vil
                        USING ""Vouchers"" v
                        WHERE vil.""VoucherId"" = v.""Id"" AND v.""CompanyId"" = {companyId}", cancellationToken);
                }
                else
                {
                await _db.Database.ExecuteSqlInterpolatedAsync($@"
                        DELETE vil 
                        FROM VoucherItemLines vil 
                        INNER JOIN Vouchers v ON vil.VoucherId = v.Id 
                        WHERE v.CompanyId = {companyId}", cancellationToken);
                }

                // Once these lines are gone, no allocation of this company can be matched through
                // them, which is why the allocation delete comes first.
                if (postgreSql)
                {
                    await _db.Database.ExecuteSqlInterpolatedAsync($@"
                        DELETE FROM ""VoucherLines"" vl
                        USING ""Vouchers"" v
                        WHERE vl.""VoucherId"" = v.""Id"" AND v.""CompanyId"" = {companyId}", cancellationToken);
                }
                else
                {
                await _db.Database.ExecuteSqlInterpolatedAsync($@"
                        DELETE vl 
                        FROM VoucherLines vl 
                        INNER JOIN Vouchers v ON vl.VoucherId = v.Id 
                        WHERE v.CompanyId = {companyId}", cancellationToken);
                }

                // With every child row removed, vouchers can be deleted by CompanyId alone.
                await _db.Vouchers.IgnoreQueryFilters().Where(v => v.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);

                // 3. Printing & Barcode configuration and generation settings
                await _db.InvoicePrintTemplates.IgnoreQueryFilters().Where(p => p.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.BarcodeLabelProfiles.IgnoreQueryFilters().Where(b => b.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.BarcodePrinterProfiles.IgnoreQueryFilters().Where(b => b.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.IssuedBarcodes.IgnoreQueryFilters().Where(b => b.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.BarcodeSequences.IgnoreQueryFilters().Where(b => b.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.BarcodeGenerationSettings.IgnoreQueryFilters().Where(b => b.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);

                // 4. Monthly Targets & Item Preferences
                if (postgreSql)
                {
                    // Target items are found only through their parent MonthlyTargets, so they
                    // must be deleted while the targets still exist.
                    await _db.Database.ExecuteSqlInterpolatedAsync($@"
                        DELETE FROM ""MonthlyTargetItems"" mti
                        USING ""MonthlyTargets"" m
                        WHERE mti.""MonthlyTargetId"" = m.""Id"" AND m.""CompanyId"" = {companyId}", cancellationToken);
                }
                else
                {
                await _db.Database.ExecuteSqlInterpolatedAsync($@"
                        DELETE mti 
                        FROM MonthlyTargetItems mti 
                        INNER JOIN MonthlyTargets m ON mti.MonthlyTargetId = m.Id 
                        WHERE m.CompanyId = {companyId}", cancellationToken);
                }

                // Runs after the item delete above, which joins to these targets to find its rows.
                await _db.MonthlyTargets.IgnoreQueryFilters().Where(m => m.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.AddOnItemPreferences.IgnoreQueryFilters().Where(p => p.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.AddOnDailyProductions.IgnoreQueryFilters().Where(p => p.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.AddOnDailyStocks.IgnoreQueryFilters().Where(s => s.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);

                // 5. Tally Integration Configurations
                await _db.TallySyncLogs.IgnoreQueryFilters().Where(l => l.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.TallySyncIssues.IgnoreQueryFilters().Where(i => i.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.TallySyncConfigurations.IgnoreQueryFilters().Where(c => c.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);

                // 6. Market Sync Configurations
                await _db.MarketSyncLogs.IgnoreQueryFilters().Where(l => l.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.MarketSyncConfigurations.IgnoreQueryFilters().Where(c => c.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);

                // 7. Scheduled Backup Configurations
                await _db.ScheduledBackupLogs.IgnoreQueryFilters().Where(l => l.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.ScheduledBackupConfigurations.IgnoreQueryFilters().Where(c => c.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);

                // Price list items and BOM components are likewise reached through their parents
                // and cleared first; PriceLists and BillOfMaterials themselves are deleted further
                // down.
                if (postgreSql)
                {
                    await _db.Database.ExecuteSqlInterpolatedAsync($@"
                        DELETE FROM ""PriceListItems"" pli
                        USING ""PriceLists"" p
                        WHERE pli.""PriceListId"" = p.""Id"" AND p.""CompanyId"" = {companyId}", cancellationToken);
                }
                else
                {
                await _db.Database.ExecuteSqlInterpolatedAsync($@"
                        DELETE pli 
                        FROM PriceListItems pli 
                        INNER JOIN PriceLists p ON pli.PriceListId = p.Id 
                        WHERE p.CompanyId = {companyId}", cancellationToken);
                }

                if (postgreSql)
                {
                    await _db.Database.ExecuteSqlInterpolatedAsync($@"
                        DELETE FROM ""BillOfMaterialComponents"" bmc
                        USING ""BillOfMaterials"" b
                        WHERE bmc.""BillOfMaterialId"" = b.""Id"" AND b.""CompanyId"" = {companyId}", cancellationToken);
                }
                else
                {
                await _db.Database.ExecuteSqlInterpolatedAsync($@"
                        DELETE bmc 
                        FROM BillOfMaterialComponents bmc 
                        INNER JOIN BillOfMaterials b ON bmc.BillOfMaterialId = b.Id 
                        WHERE b.CompanyId = {companyId}", cancellationToken);
                }

                await _db.CustomerPriceListAssignments.IgnoreQueryFilters().Where(a => a.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.PriceLists.IgnoreQueryFilters().Where(p => p.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.BillOfMaterials.IgnoreQueryFilters().Where(b => b.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.StockItems.IgnoreQueryFilters().Where(s => s.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.StockCategories.IgnoreQueryFilters().Where(c => c.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.StockItemGroups.IgnoreQueryFilters().Where(g => g.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.Units.IgnoreQueryFilters().Where(u => u.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);

                // These masters are deleted only after the vouchers removed in step 2.
                await _db.VoucherTypes.IgnoreQueryFilters().Where(v => v.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.Contacts.IgnoreQueryFilters().Where(c => c.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.CostCentres.IgnoreQueryFilters().Where(c => c.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.CostCategories.IgnoreQueryFilters().Where(c => c.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.PaymentWebhookEvents.IgnoreQueryFilters().Where(w => w.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);

                // 8. User references (company access, default company, party ledger)
                // Note: user references to the company's ledgers must be cleared before deleting the
                // Ledgers to satisfy foreign-key constraints.
                var ledgerIds = await _db.Ledgers.IgnoreQueryFilters().Where(l => l.CompanyId == companyId).Select(l => l.Id).ToListAsync(cancellationToken);
                // Ledger ids are read before any ledger is deleted and kept in a HashSet, so the
                // per-user check below is a constant-time lookup rather than a list scan.
                var ledgerIdSet = ledgerIds.ToHashSet();

                // Every user is loaded with their CompanyAccess rows, not only this company's
                // users, and IgnoreQueryFilters includes any hidden by global filters. The loop
                // changes these tracked entities in memory only.
                var users = await _db.Users
                    .IgnoreQueryFilters()
                    .Include(u => u.CompanyAccess)
                    .ToListAsync(cancellationToken);

                // Each user goes through all three checks independently, so a user may be changed
                // by none, some or all of them.
                foreach (var user in users)
                {
                    // Unassign company access
                    user.RevokeCompanyAccess(companyId);

                    // Clear default company reference
                    if (user.DefaultCompanyId == companyId)
                    {
                        // Null leaves the user with no default company instead of one pointing at
                        // the deleted row.
                        user.SetDefaultCompany(null);
                    }

                    // Clear party ledger reference
                    if (user.PartyLedgerId != null && ledgerIdSet.Contains(user.PartyLedgerId.Value))
                    {
                        // Example: a user whose PartyLedgerId is one of this company's ledger ids
                        // has it cleared, while a user linked to another company's ledger keeps
                        // it, because the set holds only this company's ids.
                        user.ClearPartyLedger();
                    }
                }

                // One save writes every tracked user change. It has to come before the ledger
                // delete, because bulk deletes run directly in SQL and do not see unsaved tracked
                // changes.
                await _db.SaveChangesAsync(cancellationToken);

                // 9. Core Masters (Ledgers & Groups)
                await _db.Ledgers.IgnoreQueryFilters().Where(l => l.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);
                await _db.AccountGroups.IgnoreQueryFilters().Where(g => g.CompanyId == companyId).ExecuteDeleteAsync(cancellationToken);

                // 10. Group Company Memberships (references the Company itself, so must be deleted first)
                await _db.GroupCompanyMembers
                    .Where(m => m.GroupCompanyId == companyId || m.CompanyId == companyId)
                    .ExecuteDeleteAsync(cancellationToken);

                // 11. Finally, delete the Company record itself
                _db.Companies.Remove(company);
                // The company entity loaded earlier is removed through the change tracker, and
                // SaveChangesAsync issues its DELETE inside the same transaction.
                await _db.SaveChangesAsync(cancellationToken);

                // The deletes become permanent only here, after the company row itself has gone.
                await transaction.CommitAsync(cancellationToken);
                }
                catch
                {
                    // CancellationToken.None lets the rollback run even when cancellation of the
                    // request token caused the failure. The bare throw keeps the original
                    // exception and stack and passes them to the execution strategy, which may
                    // retry.
                    await transaction.RollbackAsync(CancellationToken.None);
                    throw;
                }
            });
        }
        finally
        {
            // Runs on success and on every exception, so later commands on this context are not
            // left at the raised timeout.
            _db.Database.SetCommandTimeout(originalTimeout);
        }

        // The result uses the values copied before deletion; its success flag is always true here,
        // since every failure path throws instead.
        return new DeleteCompanyResultDto(
            companyId,
            companyName,
            true,
            $"Company '{companyName}' and all associated records have been permanently deleted from the database."
        );
    }
}
