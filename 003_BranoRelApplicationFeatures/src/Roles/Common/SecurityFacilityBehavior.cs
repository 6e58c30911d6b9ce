using System.Text.RegularExpressions;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Companies.Commands;
using BranoRel.Application.Features.Vouchers;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Roles.Common;

/// <summary>
/// Service-level enforcement of the role's security facilities. Voucher commands are checked against the LIVE voucher
/// category; master commands are mapped by command name to the facility they must pass. A denied request throws
/// ForbiddenException before the handler runs.
/// </summary>
public sealed class SecurityFacilityBehavior<TRequest, TResponse>(
    RoleAccessGate gate, IApplicationDbContext db, ICurrentUserService user) : IPipelineBehavior<TRequest, TResponse>
{
    /// <summary>Master create/alter/delete/import commands by type name → facility, access tier and description.</summary>
    private static readonly IReadOnlyDictionary<string, (string Facility, SecurityAccessType Access, string What)> MasterCommands =
        new Dictionary<string, (string, SecurityAccessType, string)>(StringComparer.Ordinal)
        {
            // Keys are exact, case-sensitive type names; renaming a command class drops it from
            // this map and lets it through unchecked.
            ["CreateLedgerCommand"] = ("Masters.Ledgers", SecurityAccessType.Create, "create ledgers"),
            ["UpdateLedgerCommand"] = ("Masters.Ledgers", SecurityAccessType.Alter, "alter ledgers"),
            ["DeleteLedgerCommand"] = ("Masters.Ledgers", SecurityAccessType.Delete, "delete ledgers"),
            ["CreateAccountGroupCommand"] = ("Masters.AccountGroups", SecurityAccessType.Create, "create account groups"),
            ["UpdateAccountGroupCommand"] = ("Masters.AccountGroups", SecurityAccessType.Alter, "alter account groups"),
            ["DeleteAccountGroupCommand"] = ("Masters.AccountGroups", SecurityAccessType.Delete, "delete account groups"),
            ["CreateCostCentreCommand"] = ("Masters.CostCentres", SecurityAccessType.Create, "create cost centres"),
            ["UpdateCostCentreCommand"] = ("Masters.CostCentres", SecurityAccessType.Alter, "alter cost centres"),
            ["DeleteCostCentreCommand"] = ("Masters.CostCentres", SecurityAccessType.Delete, "delete cost centres"),
            ["CreateCostCategoryCommand"] = ("Masters.CostCentres", SecurityAccessType.Create, "create cost categories"),
            ["UpdateCostCategoryCommand"] = ("Masters.CostCentres", SecurityAccessType.Alter, "alter cost categories"),
            ["DeleteCostCategoryCommand"] = ("Masters.CostCentres", SecurityAccessType.Delete, "delete cost categories"),
            ["CreateStockItemCommand"] = ("Masters.StockItems", SecurityAccessType.Create, "create stock items"),
            ["UpdateStockItemCommand"] = ("Masters.StockItems", SecurityAccessType.Alter, "alter stock items"),
            ["DeleteStockItemCommand"] = ("Masters.StockItems", SecurityAccessType.Delete, "delete stock items"),
            ["CreateStockItemGroupCommand"] = ("Masters.StockItemGroups", SecurityAccessType.Create, "create stock groups"),
            ["UpdateStockItemGroupCommand"] = ("Masters.StockItemGroups", SecurityAccessType.Alter, "alter stock groups"),
            ["DeleteStockItemGroupCommand"] = ("Masters.StockItemGroups", SecurityAccessType.Delete, "delete stock groups"),
            ["CreateStockCategoryCommand"] = ("Masters.StockItemGroups", SecurityAccessType.Create, "create stock categories"),
            ["UpdateStockCategoryCommand"] = ("Masters.StockItemGroups", SecurityAccessType.Alter, "alter stock categories"),
            ["DeleteStockCategoryCommand"] = ("Masters.StockItemGroups", SecurityAccessType.Delete, "delete stock categories"),
            ["CreateUnitCommand"] = ("Masters.Units", SecurityAccessType.Create, "create units"),
            ["UpdateUnitCommand"] = ("Masters.Units", SecurityAccessType.Alter, "alter units"),
            ["DeleteUnitCommand"] = ("Masters.Units", SecurityAccessType.Delete, "delete units"),
            ["CreateStockItemBomCommand"] = ("Masters.BillOfMaterials", SecurityAccessType.Create, "create bills of materials"),
            ["UpdateStockItemBomCommand"] = ("Masters.BillOfMaterials", SecurityAccessType.Alter, "alter bills of materials"),
            ["DeleteStockItemBomCommand"] = ("Masters.BillOfMaterials", SecurityAccessType.Delete, "delete bills of materials"),
            ["ImportBomsFromExcelCommand"] = ("Masters.BillOfMaterials", SecurityAccessType.Create, "import bills of materials"),
            // Price lists: changing matrix values / assigning a customer to one is an Alter of the Masters.PriceLists security facility.
            ["SavePriceListMatrixCommand"] = ("Masters.PriceLists", SecurityAccessType.Alter, "change price lists"),
            ["AssignCustomerPriceListCommand"] = ("Masters.PriceLists", SecurityAccessType.Alter, "assign price lists"),
            ["BulkAssignCustomerPriceListCommand"] = ("Masters.PriceLists", SecurityAccessType.Alter, "assign price lists"),
            ["DeleteCustomerPriceListAssignmentCommand"] = ("Masters.PriceLists", SecurityAccessType.Delete, "remove price list assignments"),
        };

    /// <summary>
    /// Every check runs before next(), so a ForbiddenException stops the handler before it changes
    /// anything.
    /// </summary>
    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken ct)
    {
        // When the gate does not apply, every request goes straight to the handler with no check
        // or lookup.
        if (!gate.Applies) return await next();

        // The branches are exclusive: the first matching request type is the only check run, and
        // the master lookup is only reached by types not handled above.
        if (request is CreateVoucherCommand create)
        {
            var type = await db.VoucherTypes.AsNoTracking()
                .Where(t => t.Id == create.VoucherTypeId && t.CompanyId == create.CompanyId)
                .Select(t => (VoucherCategory?)t.Category)
                .FirstOrDefaultAsync(ct);
            // An unknown voucher type or one from another company yields null and skips the
            // category check, but the on-account check below still applies.
            if (type is { } category) await VoucherAsync(category, SecurityAccessType.Create, "create", ct);
            await OnAccountAsync(create.Lines, ct);
        }
        else if (request is UpdateVoucherCommand update)
        {
            // Alter leaves the date unchecked, while cancel and delete must pass the backdating
            // policy on the stored voucher date.
            await ExistingVoucherAsync(update.CompanyId, update.VoucherId, SecurityAccessType.Alter, "alter", checkDate: false, ct);
            await OnAccountAsync(update.Lines, ct);
        }
        else if (request is CancelVoucherCommand cancel)
        {
            // Cancel is treated as the Delete tier, so it also needs Alter through VoucherAsync.
            await ExistingVoucherAsync(cancel.CompanyId, cancel.VoucherId, SecurityAccessType.Delete, "cancel", checkDate: true, ct);
        }
        else if (request is DeleteVoucherCommand del)
        {
            await ExistingVoucherAsync(del.CompanyId, del.VoucherId, SecurityAccessType.Delete, "delete", checkDate: true, ct);
        }
        else if (request is UpdateCompanyCommand uc)
        {
            // Other company fields are not checked here; only a WhatsApp change needs a
            // permission.
            await WhatsAppNumbersAsync(uc, ct);
        }
        else if (request is Features.Reports.Commands.UpsertReportConfigurationCommand report)
        {
            // The LIVE role policies decide, so a role whose flag was toggled off after sign-in is denied.
            var clearing = report.AccountGroupId is null && report.ItemGroupId is null && report.DaysThreshold is null
                           && report.GrowthPercent is null && report.MinAmount is null;   // Clear() sends them all null
            var p = await gate.PoliciesAsync(ct);
            // An all-null request is a clear and needs the delete-views flag; any non-null field
            // makes it a save.
            if (clearing ? !p.AllowDeleteReportViews : !p.AllowSaveReportViews)
                throw new ForbiddenException(clearing
                    ? "Your role does not allow clearing a report's saved settings."
                    : "Your role does not allow saving a report's settings.");
        }
        else if (request is Features.Reports.Commands.UpdateGpPlConfigCommand)
        {
            // This command has no clearing form, so only the save flag matters.
            if (!(await gate.PoliciesAsync(ct)).AllowSaveReportViews)
                throw new ForbiddenException("Your role does not allow saving a report's settings.");
        }
        else if (request is Features.Vouchers.Queries.GetVoucherByIdQuery openVoucher)
        {
            // Opening an existing voucher requires the open tier of its category.
            await ExistingVoucherAsync(openVoucher.CompanyId, openVoucher.VoucherId, SecurityAccessType.OpenExistingVoucher, "open", checkDate: false, ct);
        }
        else if (MasterCommands.TryGetValue(typeof(TRequest).Name, out var facility))
        {
            // Deleting a master also requires the Alter tier of the same facility.
            if (facility.Access == SecurityAccessType.Delete)
                await gate.EnsureAllowedAsync(facility.Facility, SecurityAccessType.Alter, facility.What, ct);
            // The requested tier is checked after the Alter check, so a delete denied on both
            // tiers reports the Alter denial.
            await gate.EnsureAllowedAsync(facility.Facility, facility.Access, facility.What, ct);
        }

        return await next();
    }

    /// <summary>A voucher category → its security facility; the requested tier must pass, and Delete also requires Alter.</summary>
    private async Task VoucherAsync(VoucherCategory category, SecurityAccessType access, string verb, CancellationToken ct)
    {
        // A category with no facility of its own falls back to Vouchers.All, and the message then
        // omits the category words.
        var facility = SecurityRuleEvaluator.VoucherFacility(category) ?? "Vouchers.All";
        // For example a category named SalesReturn with verb "cancel" gives "cancel Sales Return
        // vouchers".
        var what = facility == "Vouchers.All" ? verb + " vouchers" : verb + " " + Words(category) + " vouchers";

        // Every tier also requires Display: the rights grid keeps a voucher kind the role may not
        // open as one View rule, which stands in for its other tiers.
        await gate.EnsureAllowedAsync(facility, SecurityAccessType.Display, what, ct);
        // Delete also requires the Alter tier.
        if (access == SecurityAccessType.Delete)
            await gate.EnsureAllowedAsync(facility, SecurityAccessType.Alter, what, ct);

        // Each EnsureAllowedAsync call is expected to throw when denied; execution continuing past
        // it means the tier passed.
        await gate.EnsureAllowedAsync(facility, access, what, ct);
    }

    /// <summary>
    /// Alter/cancel/delete/open target an EXISTING voucher whose live category must pass the requested tier; with
    /// checkDate the voucher's date must also pass the backdating policy.
    /// </summary>
    private async Task ExistingVoucherAsync(Guid companyId, Guid voucherId, SecurityAccessType access, string verb,
        bool checkDate, CancellationToken ct)
    {
        // The company filter keeps an ID from another company from being checked against that
        // company's voucher.
        var voucher = await db.Vouchers.AsNoTracking()
            .Where(x => x.Id == voucherId && x.CompanyId == companyId)
            .Select(x => new { x.VoucherDate, Category = x.VoucherType == null ? (VoucherCategory?)null : x.VoucherType.Category })
            .FirstOrDefaultAsync(ct);
        // A voucher that does not exist in this company is not checked here; the request passes on
        // and the handler deals with the missing voucher.
        if (voucher is null) return;
        // A voucher whose type is null has no category to check, but with checkDate the backdating
        // policy still runs on its date.
        if (voucher is { Category: { } category })
            await VoucherAsync(category, access, verb, ct);
        if (checkDate)
            await VoucherBackdatingPolicy.EnsureVoucherDateAllowedAsync(db, user.UserId, voucher.VoucherDate, ct);
    }

    /// <summary>If the voucher being created/altered carries an on-account bill allocation, the role must allow on-account postings.</summary>
    private async Task OnAccountAsync(IEnumerable<VoucherLineInput>? lines, CancellationToken ct)
    {
        // The policy is read only when some line carries an OnAccount allocation; null lines or
        // null allocation lists skip the check.
        if (lines is null || !lines.Any(l => l.BillAllocations is { } a &&
                                             a.Any(b => b.RefType == BillRefType.OnAccount))) return;
        // Read the LIVE value, consistent with the report rules — a token-only `gate.Policies.X` read would let a toggled-off role keep writing on-account allocations until its token refreshed.
        if ((await gate.PoliciesAsync(ct)).ExcludeOnAccountBillAllocations)
            throw new ForbiddenException("Your role does not allow \"On Account\" in bill allocations - allocate the amount to a bill (New Ref / Agst Ref / Advance).");
    }

    /// <summary>UpdateCompanyCommand can change the company's WhatsApp account (provider name / phone-number ID / API key), which requires AllowManageWhatsAppNumbers. Checked only when one of the three WhatsApp fields arrives with a value different from the stored one; a masked API key counts as unchanged.</summary>
    private async Task WhatsAppNumbersAsync(UpdateCompanyCommand uc, CancellationToken ct)
    {
        // Only the three WhatsApp columns are read, without tracking, since the handler loads the
        // company itself.
        var current = await db.Companies.AsNoTracking()
            .Where(c => c.Id == uc.CompanyId)
            .Select(c => new { c.WhatsappProviderName, c.WhatsappPhoneNumberId, c.WhatsappApiKey })
            .FirstOrDefaultAsync(ct);
        // An unknown company has no stored WhatsApp values to compare, so nothing is checked and
        // the handler decides.
        if (current is null) return;

        // Null and blank compare equal after trimming, so sending null for an empty stored field,
        // or adding trailing spaces, is not a change.
        static string T(string? v) => (v ?? string.Empty).Trim();
        // A key containing '•' is the masked value shown back to the user, so it counts as
        // unchanged. A null key means the field was not sent; an empty string is compared, so
        // clearing a stored key counts as a change.
        var apiKeyChanged = uc.WhatsappApiKey is not null && !uc.WhatsappApiKey.Contains('•') && T(uc.WhatsappApiKey) != T(current.WhatsappApiKey);
        var changed = T(uc.WhatsappProviderName) != T(current.WhatsappProviderName)
                      || T(uc.WhatsappPhoneNumberId) != T(current.WhatsappPhoneNumberId)
                      || apiKeyChanged;
        if (changed && !(await gate.PoliciesAsync(ct)).AllowManageWhatsAppNumbers)
            throw new ForbiddenException("Your role does not allow adding or changing the company's WhatsApp number / account. Ask the owner or an administrator.");
    }

    /// <summary>
    /// Puts a space between a lowercase letter and the uppercase letter after it; a run of capitals
    /// such as "GST" stays joined.
    /// </summary>
    private static string Words(VoucherCategory c)
        => Regex.Replace(c.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
}
