/*
 * Turns a print layout, either saved for the company or sent with the request, into rendered
 * output for barcode labels or vouchers, and returns it with the page size, a copy count and a
 * layout name. Handle resolves and checks the layout and loads the company block once. It then
 * builds label data from the requested stock items, or one document per distinct voucher, and
 * falls back to sample data when nothing is asked for. The helper methods read stock items, the
 * company and the party ledger through no-tracking queries. A PrintLayoutException raised while
 * building or rendering becomes a validation error keyed "Layout".
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Application.Features.Vouchers.Queries;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using Microsoft.EntityFrameworkCore;
using MediatR;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// db is only read with no-tracking queries, sender runs GetVoucherByIdQuery for each voucher, and
/// user supplies the permission checks for real labels and vouchers.
/// </summary>
public class RenderPrintLayoutQueryHandler(
    IApplicationDbContext db, ISender sender, ICurrentUserService user)
    : IRequestHandler<RenderPrintLayoutQuery, PrintLayoutRenderDto>
{
    /// <summary>
    /// Caps the voucher ids in one print, and also bounds the sample label count.
    /// </summary>
    private const int MaxVouchers = 200;
    /// <summary>
    /// Caps the total of label copies, with negative copies counted as zero.
    /// </summary>
    private const int MaxLabels = 5000;

    public async Task<PrintLayoutRenderDto> Handle(
        RenderPrintLayoutQuery request, CancellationToken ct)
    {
        // 1) Resolve the layout — saved or sent with the request.
        string json;
        string kind;
        string name;
        // A layout id wins over any Kind or LayoutJson sent. The saved layout must also belong to
        // the request's company, so another company's id fails the same way as a missing one.
        if (request.LayoutId.HasValue)
        {
            var id = request.LayoutId.Value;
            var saved = await db.PrintLayouts.AsNoTracking()
                .FirstOrDefaultAsync(l => l.Id == id && l.CompanyId == request.CompanyId, ct)
                ?? throw new NotFoundException("PrintLayout", id);
            kind = saved.Kind;
            json = saved.LayoutJson;
            name = saved.Name;
        }
        else
        {
            // Only inline layouts have their kind normalised; a saved layout keeps its stored Kind
            // as it is.
            kind = PrintLayoutRules.NormaliseKind(request.Kind);
            if (request.LayoutJson is null)
                throw new ValidationAppException(new Dictionary<string, string[]>
                {
                    ["LayoutJson"] = ["Send the layout or its id."],
                });
            json = request.LayoutJson;
            name = "Preview";
        }

        // This runs outside the try below, so whatever it throws is not rewritten by that catch.
        var layout = PrintLayoutRules.CheckedLayout(json, kind);

        // 2) The company block and the logo, the same for every render.
        var company = await CompanyAsync(request.CompanyId, ct);
        // Null unless the company's LogoPath is a data URL, as CompanyAsync decides.
        var logo = company.LogoDataUrl;

        try
        {
            // 3) Labels, or vouchers — a bill, a whole batch, or the sample bill when there is nothing to show yet.
            if (kind == "BarcodeLabel")
        {
            IReadOnlyList<DesignerDocumentData> docs;
            // The permission check applies only to real labels; sample labels need no permission.
            if (request.Labels is { Count: > 0 })
            {
                if (!user.HasPermission("BarcodePrinting.View"))
                    throw new ForbiddenException("You do not have permission to print barcode labels.");
                // Example: copies of 3000 and -4 sum to 3000 and pass, but 3000 and 2001 sum to
                // 5001 and fail.
                if (request.Labels.Sum(l => Math.Max(0, l.Copies)) > MaxLabels)
                    throw new ValidationAppException(new Dictionary<string, string[]>
                    {
                        ["Labels"] = [$"At most {MaxLabels} labels in one print."],
                    });
                // Distinct loads each stock item once. Ids not found in the company are simply
                // missing from the dictionary.
                var ids = request.Labels.Select(l => l.StockItemId).Distinct().ToList();
                var items = await ItemsAsync(request.CompanyId, ids, ct);
                docs = DesignerDataBuilder.ForLabels(request.Labels, items, company);
            }
            else
            {
                // Example: a SampleCount of 0 gives 1 label, and 500 gives 200.
                docs = DesignerDataBuilder.SampleLabels(
                    Math.Clamp(request.SampleCount, 1, MaxVouchers));
            }
            // Labels always report one copy; the page's Copies setting is used only for documents.
            return new PrintLayoutRenderDto(
                PrintLayoutRenderer.RenderLabels(layout, docs, name, logo),
                layout.Page.WidthMm,
                layout.Page.HeightMm,
                Copies: 1,
                LayoutName: name);
        }

        var docs2 = new List<DesignerDocumentData>();
        var title = name;
        if (request.VoucherIds is { Count: > 0 })
        {
            // The limit is checked against the raw count before Distinct, so 201 ids still fail
            // even if some repeat. It is also checked before the permission.
            if (request.VoucherIds.Count > MaxVouchers)
                throw new ValidationAppException(new Dictionary<string, string[]>
                {
                    ["VoucherIds"] = [$"At most {MaxVouchers} vouchers in one print."],
                });
            if (!user.HasPermission("Vouchers.View"))
                throw new ForbiddenException("You do not have permission to view vouchers.");

            // Each distinct id yields one document, in the order it is first seen.
            foreach (var vid in request.VoucherIds.Distinct())
            {
                var v = await sender.Send(
                    new GetVoucherByIdQuery(request.CompanyId, vid), ct);
                // Null when no voucher type matches the voucher's type id.
                var type = await db.VoucherTypes.AsNoTracking()
                    .Where(t => t.Id == v.VoucherTypeId)
                    .Select(t => new DesignerTypeInfo(
                        t.PrintTitle, t.Declaration, t.Jurisdiction))
                    .FirstOrDefaultAsync(ct);
                // Only the stock items on this voucher's own item lines are loaded.
                var items = await ItemsAsync(
                    request.CompanyId,
                    v.ItemLines.Select(i => i.StockItemId).Distinct().ToList(),
                    ct);

                // The party block — the outstanding before this bill and after it.
                // A bill saved without a party ledger gets one picked from its lines,
                // so that its Party does not print blank.
                var partyLedgerId = v.PartyLedgerId;
                if (partyLedgerId is null)
                {
                    var registerIds = await PartyLedgers.PartyLedgerIdsAsync(db, request.CompanyId,
                        v.Lines.Select(l => l.LedgerId).ToList(), ct);
                    // Pick works from the voucher's lines, their amounts and the ledger ids
                    // PartyLedgers returns. When it finds a ledger, the voucher copy takes that
                    // ledger's name from the first line that posts to it.
                    partyLedgerId = PartyLedgers.Pick(v.Lines, l => l.LedgerId, l => l.Amount, registerIds);
                    if (partyLedgerId is Guid found)
                        v = v with
                        {
                            PartyLedgerId = found,
                            PartyLedgerName = v.Lines.First(l => l.LedgerId == found).LedgerName,
                        };
                }

                // With no party ledger, the document gets a null party block.
                var partyLedger = partyLedgerId is Guid ledgerId
                    ? await PartyAsync(request.CompanyId, ledgerId, v, ct)
                    : null;
                docs2.Add(DesignerDataBuilder.ForVoucher(
                    v, type, company, items, partyLedger));
                // One voucher gives a title of its type name and number; two or more give a count
                // such as "3 vouchers".
                title = docs2.Count == 1
                    ? $"{v.VoucherTypeName} {v.VoucherNumber}"
                    : $"{docs2.Count} vouchers";
            }
        }
        else
        {
            // With no voucher ids, a single sample document is rendered.
            docs2.Add(DesignerDataBuilder.SampleDocument());
        }

        return new PrintLayoutRenderDto(
            PrintLayoutRenderer.RenderDocuments(layout, docs2, title, logo),
            layout.Page.WidthMm,
            layout.Page.HeightMm,
            Copies: Math.Clamp(layout.Page.Copies, 1, 5),
            LayoutName: name);
        }
        catch (PrintLayoutException ex)
        {
            // Only PrintLayoutException is turned into a validation error; every other exception
            // passes through unchanged.
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["Layout"] = [ex.Message],
            });
        }
    }

    /// <summary>
    /// Loads only the printed fields and throws NotFound when the company is missing. The mailing
    /// name is used whenever it is not blank.
    /// </summary>
    private async Task<DesignerCompanyInfo> CompanyAsync(Guid companyId, CancellationToken ct)
    {
        var c = await db.Companies.AsNoTracking()
            .Where(x => x.Id == companyId)
            .Select(x => new
            {
                x.Name, x.MailingName, x.Address, x.State, x.PinCode, x.PhoneNumber,
                x.Email, x.Gstin, x.Pan, x.Cin, x.BankName, x.BankAccountNumber,
                x.BankIfsc, x.BankBranch, x.UpiId, x.LogoPath,
            })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Company", companyId);

        // The logo is only ever drawn from a data URL — never a path that would reach
        // into the server's files.
        string? logo = c.LogoPath is not null && c.LogoPath.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
            ? c.LogoPath
            : null;
        return new DesignerCompanyInfo(
            string.IsNullOrWhiteSpace(c.MailingName) ? c.Name : c.MailingName,
            c.Address, c.State, c.PinCode, c.PhoneNumber, c.Email, c.Gstin, c.Pan, c.Cin,
            c.BankName, c.BankAccountNumber, c.BankIfsc, c.BankBranch, c.UpiId, logo);
    }

    private async Task<Dictionary<Guid, DesignerItemInfo>> ItemsAsync(
        Guid companyId, List<Guid> ids, CancellationToken ct)
    {
        // An empty id list returns an empty dictionary without running a query.
        if (ids.Count == 0) return [];
        // Keyed by stock item id. The unit symbol and the group and stock category names are
        // flattened here, and the stock category name falls back to the item's own Category text.
        return await db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == companyId && ids.Contains(s.Id))
            .Select(s => new
            {
                s.Id, s.Name, s.PartNumber, s.Barcode, s.Aliases, s.HsnCode,
                s.GstRatePercent, s.SalesRate, s.Mrp, s.Description, s.Category,
                Unit = s.Unit == null ? null : s.Unit.Symbol,
                Group = s.ItemGroup == null ? null : s.ItemGroup.Name,
                StockCategory = s.StockCategory == null ? null : s.StockCategory.Name,
            })
            .ToDictionaryAsync(
                r => r.Id,
                r => new DesignerItemInfo(r.Id, r.Name, r.PartNumber, r.Barcode, r.Aliases,
                    r.HsnCode, r.GstRatePercent, r.Unit, r.SalesRate, r.Mrp, r.Group,
                    r.StockCategory ?? r.Category, r.Description),
                ct);
    }

    /// <summary>
    /// Returns null when the ledger is not in the company. Otherwise it collects the party's
    /// details and works out the signed balance before and after this voucher.
    /// </summary>
    private async Task<DesignerPartyInfo?> PartyAsync(
        Guid companyId, Guid ledgerId, VoucherDto v, CancellationToken ct)
    {
        var ledger = await db.Ledgers.AsNoTracking()
            .Where(x => x.Id == ledgerId && x.CompanyId == companyId)
            .Select(x => new
            {
                x.Address, x.State, x.PinCode, x.PhoneNumber, x.Gstin, x.Email,
                x.Pan, x.ContactPerson, x.CreditPeriodDays, x.CreditLimit,
                x.AssignedExecutiveId, x.AssignedExecutive, x.RouteId,
                x.OpeningBalance, x.OpeningBalanceType,
            })
            .FirstOrDefaultAsync(ct);
        if (ledger is null) return null;

        string? execName = null;
        string? route = null;
        // The executive is looked up in this order: the salesman behind AssignedExecutiveId, then
        // the non-blank AssignedExecutive text, then the route's salesman.
        if (ledger.AssignedExecutiveId is Guid exec)
        {
            execName = await db.Salesmen.AsNoTracking()
                .Where(s => s.Id == exec && s.CompanyId == companyId)
                .Select(s => s.Name)
                .FirstOrDefaultAsync(ct);
        }
        execName ??= string.IsNullOrWhiteSpace(ledger.AssignedExecutive) ? null : ledger.AssignedExecutive;
        if (ledger.RouteId is Guid rid)
        {
            // The route's name, and the salesman who covers it when the ledger names none.
            var rs = await db.SalesRoutes.AsNoTracking()
                .Where(x => x.Id == rid && x.CompanyId == companyId)
                .Select(x => new { x.Name, x.SalesmanId })
                .FirstOrDefaultAsync(ct);
            route = rs?.Name;
            if (execName is null && rs?.SalesmanId is Guid sid)
            {
                execName = await db.Salesmen.AsNoTracking()
                    .Where(s => s.Id == sid && s.CompanyId == companyId)
                    .Select(s => s.Name)
                    .FirstOrDefaultAsync(ct);
            }
        }

        // If the voucher row is not found, created stays null, and no same-day voucher counts
        // toward the prior balance.
        var created = await db.Vouchers.AsNoTracking()
            .Where(x => x.Id == v.Id)
            .Select(x => (DateTimeOffset?)x.CreatedAtUtc)
            .FirstOrDefaultAsync(ct);
        var date = v.VoucherDate;

        // Debits count as positive and credits as negative, the same signs the prior-balance query
        // uses.
        decimal Signed(VoucherLineDto x) =>
            x.Side == BranoRel.Domain.Enums.BalanceType.Debit ? x.Amount : -x.Amount;

        // Before this bill — the opening, plus every posted bill dated before it, plus
        // the posted bills of the same day that were saved before it.
        var prior = await (
            from vl in db.VoucherLines.AsNoTracking()
            join x in db.Vouchers.AsNoTracking() on vl.VoucherId equals x.Id
            where vl.LedgerId == ledgerId
                && x.CompanyId == companyId
                && x.Status == BranoRel.Domain.Enums.VoucherStatus.Posted
                && x.Id != v.Id
                && (x.VoucherDate < date
                    || (x.VoucherDate == date && created != null && x.CreatedAtUtc < created))
            select vl.Side == BranoRel.Domain.Enums.BalanceType.Debit
                ? vl.Amount : -vl.Amount).SumAsync(ct);
        // Example: an opening balance of 1000 Credit gives -1000, and prior posted debits of 1500
        // bring the opening to 500.
        var opening = (ledger.OpeningBalanceType == BranoRel.Domain.Enums.BalanceType.Debit
            ? ledger.OpeningBalance : -ledger.OpeningBalance) + prior;

        // A voucher that is not posted adds nothing, so its before and after balances match.
        // Example: a posted bill debiting the party 800 moves 500 to 1300.
        var thisBill = v.Status == BranoRel.Domain.Enums.VoucherStatus.Posted
            ? v.Lines.Where(x => x.LedgerId == ledgerId).Sum(Signed)
            : 0m;

        return new DesignerPartyInfo(
            ledger.Address, ledger.State, ledger.PinCode, ledger.PhoneNumber, ledger.Gstin,
            ledger.Email, ledger.Pan, ledger.ContactPerson, ledger.CreditPeriodDays,
            ledger.CreditLimit, execName, route,
            opening, opening + thisBill);
    }
}
