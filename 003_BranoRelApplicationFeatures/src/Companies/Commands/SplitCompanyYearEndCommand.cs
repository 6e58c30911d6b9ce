using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Designer.Layouts;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Identity;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Entities.Printing;
using BranoRel.Domain.Entities.Service;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Companies.Commands;

/// <summary>
/// MediatR handler for the year-end split. Every entity it builds is only added to the shared
/// context, and new ids are read and used as foreign keys before saving, so each entity's Id must
/// already be set when it is constructed.
/// </summary>
public class SplitCompanyYearEndCommandHandler : IRequestHandler<SplitCompanyYearEndCommand, SplitCompanyYearEndResultDto>
{
    /// <summary>
    /// The one context used both for reading the source company and for adding everything that
    /// belongs to the new company.
    /// </summary>
    private readonly IApplicationDbContext _db;

    public SplitCompanyYearEndCommandHandler(IApplicationDbContext db) => _db = db;

    /// <summary>
    /// Throws NotFoundException when the source company does not exist, and ValidationException
    /// when the split date is not after the source's books-beginning date or when the new name is
    /// already used. Returns the new company's id plus counts of what was copied.
    /// </summary>
    public async Task<SplitCompanyYearEndResultDto> Handle(SplitCompanyYearEndCommand request, CancellationToken cancellationToken)
    {
        // ── 0. Validate inputs ────────────────────────────────────────────────
        var sourceCompany = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.SourceCompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Company), request.SourceCompanyId);

        // When the request gives no books-beginning date, the new company's books begin on the
        // split date itself.
        var newBooksBeginning = request.BooksBeginningFrom ?? request.SplitFromDate;
        // Balances and stock are built only from vouchers dated strictly before this date, and
        // vouchers dated on or after it are copied, so by date each voucher falls on exactly one
        // side.
        var cutOffDate = request.SplitFromDate; // vouchers ON this date are carried in

        // The comparison is <=, so a split date equal to the source's books-beginning date is also
        // rejected.
        if (request.SplitFromDate <= sourceCompany.BooksBeginningFrom)
        {
            throw new FluentValidation.ValidationException(
                $"The new year must start after this company's books begin " +
                $"({sourceCompany.BooksBeginningFrom:dd-MMM-yyyy}) - there is nothing to carry forward before that.");
        }

        // The name is trimmed before the duplicate check, so surrounding spaces cannot get round
        // it.
        var newName = request.NewCompanyName.Trim();

        // The comparison lowercases both sides, so "Acme Traders" and "acme traders" count as the
        // same name across all companies.
        var nameTaken = await _db.Companies.AnyAsync(c => c.Name.ToLower() == newName.ToLower(), cancellationToken);
        if (nameTaken)
            throw new FluentValidation.ValidationException($"A company named '{newName}' already exists. Choose a different name for the new financial-year company.");

        // ── 1. Create the new company row ─────────────────────────────────────
        var newCompany = new Company(
            name: request.NewCompanyName.Trim(),
            booksBeginningFrom: newBooksBeginning,
            currentFinancialYearFrom: request.SplitFromDate);

        // The profile copies the source's contact details, while the name is set again from the
        // trimmed request value.
        newCompany.UpdateProfile(
            name: request.NewCompanyName.Trim(),
            mailingName: sourceCompany.MailingName,
            address: sourceCompany.Address,
            state: sourceCompany.State,
            country: sourceCompany.Country,
            pinCode: sourceCompany.PinCode,
            phoneNumber: sourceCompany.PhoneNumber,
            email: sourceCompany.Email);

        // Statutory identifiers are copied unchanged, so the new company carries the same
        // registration numbers as the source.
        newCompany.UpdateStatutoryDetails(
            gstin: sourceCompany.Gstin,
            pan: sourceCompany.Pan,
            tan: sourceCompany.Tan,
            cin: sourceCompany.Cin);

        // Feature switches are copied so the new company enables the same modules as the source.
        newCompany.ConfigureFeatures(
            gst: sourceCompany.IsGstEnabled,
            tds: sourceCompany.IsTdsEnabled,
            tcs: sourceCompany.IsTcsEnabled,
            payroll: sourceCompany.IsPayrollEnabled,
            costCentres: sourceCompany.IsCostCentresEnabled,
            batchTracking: sourceCompany.IsBatchTrackingEnabled,
            multiCurrency: sourceCompany.IsMultiCurrencyEnabled);

        // GST filing frequency, e-invoice and e-way-bill flags and the GSP settings are copied as
        // they stand on the source.
        newCompany.ConfigureCompliance(
            gstFilingFrequency: sourceCompany.GstFilingFrequency,
            eInvoiceApplicable: sourceCompany.IsEInvoiceApplicable,
            eWayBillApplicable: sourceCompany.IsEWayBillApplicable,
            gspProviderName: sourceCompany.GspProviderName,
            gspApiKey: sourceCompany.GspApiKey);

        // Bank, UPI and print-profile settings are copied so documents printed from the new
        // company look like the source's.
        newCompany.ConfigurePrinting(
            bankName: sourceCompany.BankName,
            bankAccountNumber: sourceCompany.BankAccountNumber,
            bankIfsc: sourceCompany.BankIfsc,
            bankBranch: sourceCompany.BankBranch,
            upiId: sourceCompany.UpiId,
            upiPayeeName: sourceCompany.UpiPayeeName,
            posPrintProfile: sourceCompany.PosPrintProfile,
            salesPrintProfile: sourceCompany.SalesPrintProfile);

        // SetLogo is called only when the source has a logo path; otherwise the new company keeps
        // whatever its constructor set.
        if (sourceCompany.LogoPath != null)
            newCompany.SetLogo(sourceCompany.LogoPath);

        // The company-wide costing method is copied; stock items without their own method resolve
        // to it in later years.
        newCompany.SetStockCostingMethod(sourceCompany.StockCostingMethod);

        // Only tracks the new company; nothing is written until SaveChangesAsync at the end.
        _db.Companies.Add(newCompany);

        // ── 2. Copy print layouts ─────────────────────────────────────────────
        // Every layout the source has is copied, plus the built-in sample designs for any
        // layout it doesn't have yet.
        var sourceLayouts = await _db.PrintLayouts.AsNoTracking()
            .Where(l => l.CompanyId == sourceCompany.Id).ToListAsync(cancellationToken);
        // Each copy keeps the source layout's name, kind, JSON, default categories and active
        // flag.
        foreach (var layout in sourceLayouts)
        {
            var copiedLayout = new PrintLayout(newCompany.Id, layout.Name, layout.Kind, layout.LayoutJson);
            copiedLayout.SetDefaultFor(layout.DefaultCategories());
            copiedLayout.SetActive(layout.IsActive);
            _db.PrintLayouts.Add(copiedLayout);
        }
        // The source's (Kind, Name) pairs tell PrintLayoutSamples which built-in designs are
        // absent, and each one returned is added with constructor defaults only.
        foreach (var missing in PrintLayoutSamples.Missing(sourceLayouts.Select(l => (l.Kind, l.Name))))
        {
            _db.PrintLayouts.Add(new PrintLayout(newCompany.Id, missing.Name, missing.Kind, missing.LayoutJson));
        }

        // ── 2b. Copy Units of Measure (units are referenced by stock items) ───
        var sourceUnits = await _db.Units.AsNoTracking()
            .Where(u => u.CompanyId == sourceCompany.Id).ToListAsync(cancellationToken);

        // Filled below and extended in the stock-item loop with fallback units; its count is
        // reported in the result.
        var unitMap = new Dictionary<Guid, Guid>(); // sourceUnitId → newUnitId
        foreach (var u in sourceUnits)
        {
            // The new unit keeps the source's symbol, name and decimal places under the new
            // company.
            var newU = new BranoRel.Domain.Entities.Inventory.UnitOfMeasure(newCompany.Id, u.Symbol, u.Name, u.DecimalPlaces);
            _db.Units.Add(newU);
            unitMap[u.Id] = newU.Id;
        }

        // ── 3. Copy Stock Groups and Categories (hierarchy-aware) ─────────────
        var sourceStockGroups = await _db.StockItemGroups.AsNoTracking()
            .Where(g => g.CompanyId == sourceCompany.Id).ToListAsync(cancellationToken);

        // Maps each source stock group id to its new id, used to set parents here and item groups
        // later.
        var stockGroupMap = new Dictionary<Guid, Guid>();
        // BFS topological sort: parents first
        var pendingStockGroups = new List<BranoRel.Domain.Entities.Inventory.StockItemGroup>(sourceStockGroups);
        // Each pass creates one more level of the hierarchy, and the loop stops after ten passes.
        int safetyStockGroup = 10;
        while (pendingStockGroups.Count > 0 && safetyStockGroup-- > 0)
        {
            var noPending = pendingStockGroups
                .Where(g => !g.ParentGroupId.HasValue || stockGroupMap.ContainsKey(g.ParentGroupId.Value))
                .ToList();
            // No group is ready when the rest form a cycle or point at a parent that is not among
            // this company's groups. Those groups are then all created at the root. For example,
            // if A's parent is B and B's parent is A, both become top-level groups.
            if (noPending.Count == 0)
            {
                // Remaining have unresolved parents → attach to root
                foreach (var g in pendingStockGroups)
                {
                    var newG = new BranoRel.Domain.Entities.Inventory.StockItemGroup(newCompany.Id, g.Name, null);
                    _db.StockItemGroups.Add(newG);
                    stockGroupMap[g.Id] = newG.Id;
                }
                break;
            }
            // noPending is a separate list, so removing from pendingStockGroups inside this loop
            // is allowed.
            foreach (var g in noPending)
            {
                // The filter above ensures a listed parent is already mapped, so this gives either
                // the new parent id or null for a root group.
                Guid? newParent = g.ParentGroupId.HasValue && stockGroupMap.TryGetValue(g.ParentGroupId.Value, out var np) ? np : null;
                var newG = new BranoRel.Domain.Entities.Inventory.StockItemGroup(newCompany.Id, g.Name, newParent);
                _db.StockItemGroups.Add(newG);
                stockGroupMap[g.Id] = newG.Id;
                pendingStockGroups.Remove(g);
            }
        }

        var sourceStockCategories = await _db.StockCategories.AsNoTracking()
            .Where(c => c.CompanyId == sourceCompany.Id).ToListAsync(cancellationToken);

        // Every source category is pre-seeded with Guid.Empty, meaning "known but not yet
        // created". This lets the readiness test below tell a parent still to come from a parent
        // that will never come.
        var categoryMap = new Dictionary<Guid, Guid>(); // sourceId → newId
        // Each pass creates the categories whose parent already exists in the new company;
        // the last pass takes whatever is left.
        foreach (var c in sourceStockCategories) categoryMap[c.Id] = Guid.Empty;

        // Working list; categories leave it once they are created.
        var pendingCats = new List<BranoRel.Domain.Entities.Inventory.StockCategory>(sourceStockCategories);
        // Counts passes; pass 11 is the last one and takes whatever remains.
        int pass = 0;
        // Up to twelve passes, each creating categories whose parent already has a real new id.
        while (pendingCats.Count > 0 && pass < 12)
        {
            // A category is ready when it has no parent, when its parent is not among the source
            // categories (it then becomes top-level), when its parent has already been created, or
            // on the final pass.
            var noPending = pendingCats.Where(c => !c.ParentCategoryId.HasValue
                || !categoryMap.ContainsKey(c.ParentCategoryId.Value)
                || categoryMap[c.ParentCategoryId.Value] != Guid.Empty
                || pass == 11).ToList();
            // The candidate list was fixed before this loop, so a child of a category created in
            // this pass waits for the next pass, except on the final pass.
            foreach (var c in noPending)
            {
                // A parent that is still Guid.Empty, which can only happen on the final pass, is
                // replaced by null, so that category is created at the top level.
                Guid? newParent = c.ParentCategoryId.HasValue && categoryMap.TryGetValue(c.ParentCategoryId.Value, out var np) && np != Guid.Empty ? np : null;
                var newCat = new BranoRel.Domain.Entities.Inventory.StockCategory(newCompany.Id, c.Name, c.Code, newParent, c.ProductType);
                // Only inactive categories are changed. The property is found by its name through
                // reflection, so if it is renamed, the ?. skips the call and the copy stays in the
                // constructor's state.
                if (!c.IsActive)
                    typeof(BranoRel.Domain.Entities.Inventory.StockCategory).GetProperty("IsActive")?.SetValue(newCat, false);
                _db.StockCategories.Add(newCat);
                // Replacing Guid.Empty with the real id makes this category's children ready on
                // the next pass.
                categoryMap[c.Id] = newCat.Id;
                pendingCats.Remove(c);
            }
            // Advancing the pass counter is what eventually triggers the final catch-all pass.
            pass++;
        }

        // ── 3b. Stock Items ───────────────────────────────────────────────────
        // Each item is re-created below with its stock on hand at the cut-off as opening stock.
        var sourceStockItems = await _db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == sourceCompany.Id).ToListAsync(cancellationToken);
        // Maps each source stock item to its carried copy; used by voucher copying, service jobs,
        // price lists and bills of material.
        var stockItemMap = new Dictionary<Guid, Guid>();

        // ── 4. Stock-on-hand carried forward ─────────────────────────────────────
        // Each item's quantity and value at the end of the day before the cut-off, computed from
        // its opening stock and its voucher item lines, becomes the new item's opening stock.
        var stockVoucherRows = await _db.Vouchers.AsNoTracking()
            .Include(v => v.VoucherType)
            .Where(v => v.CompanyId == sourceCompany.Id
                        && v.Status == VoucherStatus.Posted
                        && v.VoucherDate < cutOffDate)
            .SelectMany(v => v.ItemLines.Select(il => new
            {
                il.StockItemId, v.VoucherDate, v.CreatedAtUtc, v.VoucherNumber,
                v.VoucherType.Category, il.Quantity, il.Rate, il.Amount, il.IsInward
            }))
            .ToListAsync(cancellationToken);

        // Groups the lines per item and orders them by date, then creation time, then voucher
        // number, so the costing engine sees movements in a fixed order even within one day.
        var stockMovementsByItem = stockVoucherRows
            .GroupBy(r => r.StockItemId)
            .ToDictionary(g => g.Key, g => g
                .OrderBy(r => r.VoucherDate).ThenBy(r => r.CreatedAtUtc).ThenBy(r => r.VoucherNumber)
                .Select(r => new StockMovementEvent(r.VoucherDate, r.Category, r.IsInward, r.Quantity, r.Rate, r.Amount))
                .ToList());

        // Month in which the source's current financial year starts, falling back to 4 when that
        // date is unset; passed to the costing engine.
        var fyStartMonth = sourceCompany.CurrentFinancialYearFrom != default ? sourceCompany.CurrentFinancialYearFrom.Month : 4;
        // The valuation date is the day before the cut-off, matching the strict < cutOffDate
        // filter on the movement query.
        var valuationDate = StockCostingEngine.DayBefore(cutOffDate);

        // Totals of the source's opening stock value and of the carried opening stock value; their
        // difference becomes the stock plug in step 5c.
        var sourceOpeningStockValue = 0m;
        var carriedStockValue = 0m;

        foreach (var item in sourceStockItems)
        {
            // An item with no movements before the cut-off gets an empty list, so its cost comes
            // from opening stock alone.
            var itemMovements = stockMovementsByItem.GetValueOrDefault(item.Id) ?? new List<StockMovementEvent>();
            // Fallback rate: the opening rate, else the purchase rate, else zero. It is used only
            // when the closing quantity is not positive.
            var openingRateSeed = item.OpeningStockRate > 0 ? item.OpeningStockRate
                : item.PurchaseRate > 0 ? item.PurchaseRate : 0m;

            // The engine gets the resolved costing method, the item's opening quantity and rate,
            // its purchase rate, the parsed standard rates and the ordered movements. It returns
            // the quantity and value at the valuation date.
            var costResult = StockCostingEngine.Compute(
                StockCostingEngine.Resolve(item.CostingMethod, sourceCompany.StockCostingMethod),
                new StockCostInput(item.OpeningStockQty, item.OpeningStockRate, item.PurchaseRate,
                    StockCostingMethodInfo.ParseStandardRates(item.StandardCostsJson)),
                itemMovements,
                valuationDate,
                fyStartMonth);
            var closingQty = costResult.Quantity;
            // The carried rate is value divided by quantity, rounded to four places. For example,
            // a value of 1000 over 3 units gives 333.3333. A zero or negative quantity uses the
            // fallback rate instead.
            var newRate = closingQty > 0 ? Math.Round(costResult.Value / closingQty, 4, MidpointRounding.AwayFromZero) : openingRateSeed;

            // When the item's unit was not copied, a "Nos" unit is created and stored in unitMap
            // under the old unit id, so later items with the same unit id reuse it instead of
            // creating another.
            if (!unitMap.TryGetValue(item.UnitId, out var newUnitId))
            {
                var fallbackUnit = new UnitOfMeasure(newCompany.Id, "Nos", "Numbers", 0);
                _db.Units.Add(fallbackUnit);
                newUnitId = fallbackUnit.Id;
                unitMap[item.UnitId] = newUnitId;
            }

            // Alternate unit and item group are remapped, becoming null when the source id has no
            // mapping.
            var newAltUnitId = item.AlternateUnitId.HasValue && unitMap.TryGetValue(item.AlternateUnitId.Value, out var na) ? na : (Guid?)null;
            var newGroupId = item.ItemGroupId.HasValue && stockGroupMap.TryGetValue(item.ItemGroupId.Value, out var ng) ? ng : (Guid?)null;

            // The closing quantity and rate become the new item's opening stock, and a negative
            // rate is passed as zero.
            var carriedItem = new StockItem(newCompany.Id, item.Name, newUnitId, item.SalesRate, item.PurchaseRate, closingQty,
                newRate >= 0 ? newRate : 0,
                item.HsnCode, item.GstRatePercent, item.Aliases, item.PartNumber, item.Barcode, newAltUnitId,
                item.AlternateUnitConversionFactor, newGroupId, item.IsFavorite);
            // Costing method and standard costs are copied unchanged, so the next year's valuation
            // uses the same settings.
            carriedItem.SetCostingMethod(item.CostingMethod);
            carriedItem.SetStandardCosts(item.StandardCostsJson);

            // per-article retail identity moves with the item
            if ((item.Mrp.HasValue && item.Mrp.Value > 0) || item.ReorderLevel > 0)
                carriedItem.SetRetailLimits(item.Mrp is > 0 ? item.Mrp : null, Math.Max(0, item.ReorderLevel));
            // The stock category is remapped only when it was actually created, that is when the
            // mapping is not Guid.Empty.
            carriedItem.SetMarketFields(item.UanCode, item.ProductType, item.Category,
                item.StockCategoryId.HasValue && categoryMap.TryGetValue(item.StockCategoryId.Value, out var ncId) && ncId != Guid.Empty ? ncId : null,
                item.Moq, item.Material, item.NetWeight, item.GrossWeight, item.LeadTime, item.Description);
            // The external GUID is set only when the source has a non-blank value.
            if (!string.IsNullOrWhiteSpace(item.TallyGuid))
                carriedItem.SetTallyGuid(item.TallyGuid);
            // Inactive source items stay inactive in the new company.
            if (!item.IsActive) carriedItem.Deactivate();

            // Example: a source opening of 10 × 50 = 500 and a carried opening of 12 × 55 = 660
            // add +160 to the stock plug.
            sourceOpeningStockValue += item.OpeningStockQty * item.OpeningStockRate;
            carriedStockValue += carriedItem.OpeningStockQty * carriedItem.OpeningStockRate;

            // The mapping is recorded only after the item is added, so every value in stockItemMap
            // refers to a tracked item.
            _db.StockItems.Add(carriedItem);
            stockItemMap[item.Id] = carriedItem.Id;
        }

        // ── 5. Copy Account Groups (hierarchy-aware) ──────────────────────────
        var sourceAccountGroups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == sourceCompany.Id)
            .ToListAsync(cancellationToken);

        // Maps each source account group to its new id; used for ledger groups, the equity group
        // lookup and the result count.
        var groupMap = new Dictionary<Guid, Guid>();
        // BFS ordering: process parents before children
        var pendingGroups = new List<BranoRel.Domain.Entities.Accounting.AccountGroup>(sourceAccountGroups);
        // At most ten passes, each creating the groups whose parent already has a new id.
        int safety = 10;
        while (pendingGroups.Count > 0 && safety-- > 0)
        {
            var noUnresolvedParent = pendingGroups
                .Where(g => !g.ParentGroupId.HasValue || groupMap.ContainsKey(g.ParentGroupId.Value))
                .ToList();
            // When no group is ready, the remaining ones (cycles or parents outside this company)
            // are all created as top-level groups.
            if (noUnresolvedParent.Count == 0)
            {
                // Remaining groups have unresolved parents → flatten them to root
                foreach (var g in pendingGroups)
                {
                    // Nature, normal balance, system flag and gross-profit flag are kept; only the
                    // parent is dropped.
                    var newG = new BranoRel.Domain.Entities.Accounting.AccountGroup(newCompany.Id, g.Name, g.Nature, g.NormalBalance, null, g.IsSystemDefined, g.AffectsGrossProfit);
                    _db.AccountGroups.Add(newG);
                    groupMap[g.Id] = newG.Id;
                }
                break;
            }
            // The ready list is separate from pendingGroups, so removing inside the loop is
            // allowed.
            foreach (var g in noUnresolvedParent)
            {
                // The parent is mapped whenever it exists, because the filter above only passes
                // groups whose parent is already in groupMap.
                Guid? newParentId = g.ParentGroupId.HasValue && groupMap.TryGetValue(g.ParentGroupId!.Value, out var np) ? np : null;
                var newG = new BranoRel.Domain.Entities.Accounting.AccountGroup(newCompany.Id, g.Name, g.Nature, g.NormalBalance, newParentId, g.IsSystemDefined, g.AffectsGrossProfit);
                _db.AccountGroups.Add(newG);
                groupMap[g.Id] = newG.Id;
                pendingGroups.Remove(g);
            }
        }

        // ── 5b. Create ledgers (closing balances as opening balances) ─────────
        var sourceLedgers = await _db.Ledgers.AsNoTracking()
            .Include(l => l.AccountGroup)
            .Where(l => l.CompanyId == sourceCompany.Id)
            .ToListAsync(cancellationToken);

        // Pull all voucher lines up to cut-off date for this company
        var voucherSummaries = await _db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == sourceCompany.Id &&
                        v.Status == BranoRel.Domain.Enums.VoucherStatus.Posted &&
                        v.VoucherDate < cutOffDate)
            .SelectMany(v => v.Lines.Select(vl => new { vl.LedgerId, vl.Side, vl.Amount }))
            .ToListAsync(cancellationToken);

        // Total debits per ledger from posted voucher lines dated before the cut-off.
        var ledgerDebits = voucherSummaries
            .Where(x => x.Side == BalanceType.Debit)
            .GroupBy(x => x.LedgerId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        // Total credits per ledger from the same lines.
        var ledgerCredits = voucherSummaries
            .Where(x => x.Side == BalanceType.Credit)
            .GroupBy(x => x.LedgerId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        // Positive means profit, which is credited to retained earnings; negative means loss.
        var totalRetainedEarnings = 0m; // accumulated Income - Expense for the year
        // First new ledger whose name matches one of the retained-earnings names, or null when
        // none matches.
        Ledger? retainedEarningsLedger = null;

        // Maps each source ledger to its new ledger, used to remap voucher lines, default ledgers
        // and service jobs.
        var newLedgerMap = new Dictionary<Guid, Guid>(); // sourceId → newId
        // Looks up each ledger's source group so its nature can be checked.
        var groupTypeById = sourceAccountGroups.ToDictionary(g => g.Id, g => g);

        foreach (var ledger in sourceLedgers)
        {
            // A ledger with no lines before the cut-off gets 0 for both sides.
            var debit  = ledgerDebits.GetValueOrDefault(ledger.Id, 0);
            var credit = ledgerCredits.GetValueOrDefault(ledger.Id, 0);

            // When the ledger's group is not among the source groups, groupType is null and the
            // ledger is treated as a balance-sheet ledger.
            var groupType = groupTypeById.GetValueOrDefault(ledger.AccountGroupId);
            bool isIncomeOrExpense = groupType?.Nature is
                BranoRel.Domain.Enums.GroupNature.Income or
                BranoRel.Domain.Enums.GroupNature.Expense;

            decimal closingAmount;
            BalanceType closingSide;

            // Example for income: opening 0, credits 1,000 and debits 200 give income 800, added
            // to the total. Example for expense: opening Dr 100, debits 500 and credits 50 give
            // expense 550, subtracted from the total.
            if (isIncomeOrExpense)
            {
                // Income/Expense ledgers close into retained earnings and start the new year at zero.
                if (groupType!.Nature == BranoRel.Domain.Enums.GroupNature.Income)
                {
                    // The opening balance is signed with credit as positive, because income
                    // normally sits on the credit side.
                    var income = (ledger.OpeningBalanceType == BranoRel.Domain.Enums.BalanceType.Credit
                        ? ledger.OpeningBalance : -ledger.OpeningBalance) + credit - debit;
                    totalRetainedEarnings += income;
                }
                else
                {
                    // The opening balance is signed with debit as positive, because expense
                    // normally sits on the debit side.
                    var expense = (ledger.OpeningBalanceType == BranoRel.Domain.Enums.BalanceType.Debit
                        ? ledger.OpeningBalance : -ledger.OpeningBalance) + debit - credit;
                    totalRetainedEarnings -= expense;
                }
                // Zero opening balance, with the side left as the source's opening side.
                closingAmount = 0; closingSide = ledger.OpeningBalanceType;
            }
            else
            {
                // The opening balance is signed with debit as positive.
                var opening = ledger.OpeningBalanceType == BranoRel.Domain.Enums.BalanceType.Debit
                    ? ledger.OpeningBalance : -ledger.OpeningBalance;
                // Example: opening Cr 300 gives -300. With debits 500 and credits 100, net is
                // +100, so the new ledger opens at Dr 100.
                var net = opening + debit - credit;
                // Zero counts as debit. The amount is rounded to two places, half away from zero.
                if (net >= 0)
                { closingAmount = Math.Round(net, 2, MidpointRounding.AwayFromZero); closingSide = BalanceType.Debit; }
                else
                { closingAmount = Math.Round(Math.Abs(net), 2, MidpointRounding.AwayFromZero); closingSide = BalanceType.Credit; }
            }

            // The closing balance at the cut-off becomes the new ledger's opening balance.
            var newGroupId = groupMap.GetValueOrDefault(ledger.AccountGroupId, Guid.Empty);
            // A ledger whose source group was not mapped is placed in the first mapped group. If
            // no groups were mapped at all, the group id stays Guid.Empty.
            if (newGroupId == Guid.Empty && groupMap.Count > 0)
                newGroupId = groupMap.Values.First();
            // The new ledger is created with the cut-off closing balance as its opening balance.
            var newL = new Ledger(newCompany.Id, ledger.Name, newGroupId, closingAmount, closingSide);
            // Bill-wise, cost-centre, interest and credit settings are copied unchanged.
            newL.ConfigureBehaviour(
                ledger.IsBillWiseTrackingEnabled,
                ledger.IsCostCentresApplicable,
                ledger.IsInterestApplicable,
                ledger.CreditLimit,
                ledger.CreditPeriodDays);
            // Party, bank and TDS/TCS details are copied unchanged.
            newL.SetPartyDetails(ledger.Address, ledger.State, ledger.PinCode, ledger.Gstin,
                ledger.GstRegistrationType, ledger.Pan, ledger.Email, ledger.PhoneNumber);
            newL.SetBankDetails(ledger.BankName, ledger.BankAccountNumber, ledger.BankIfsc, ledger.BankBranch);
            newL.SetTdsTcsConfig(ledger.IsTdsDeductable, ledger.TdsSection, ledger.TdsRatePercent,
                ledger.IsTcsCollectable, ledger.TcsSection, ledger.TcsRatePercent);

            // Alias, GST rate and external GUID are set only when the source has a value.
            if (!string.IsNullOrWhiteSpace(ledger.Alias))
                newL.SetAlias(ledger.Alias);
            if (ledger.GstRatePercent.HasValue)
                newL.SetGstRatePercent(ledger.GstRatePercent);
            // CRM fields are copied unchanged, except that the last argument is passed as null.
            newL.SetCrmAndMarketFields(ledger.ContactPerson, ledger.Country, ledger.Website,
                ledger.Industry, ledger.CrmStatus, ledger.CustomerSubgroup, ledger.AssignedExecutive, null);
            if (!string.IsNullOrWhiteSpace(ledger.TallyGuid))
                newL.SetTallyGuid(ledger.TallyGuid);
            // Inactive source ledgers stay inactive.
            if (!ledger.IsActive) newL.Deactivate();

            _db.Ledgers.Add(newL);
            // Mapped only after the ledger is added, so later remapping always points to a tracked
            // ledger.
            newLedgerMap[ledger.Id] = newL.Id;

            // Matching runs after the ledger is built, so a matched ledger already holds its own
            // closing balance, and only the first match in source order is kept.
            if (retainedEarningsLedger is null)
            {
                // Case-insensitive comparison against the requested name and three fixed names.
                if (ledger.Name.Equals(request.RetainedEarningsLedgerName, StringComparison.OrdinalIgnoreCase)
                    || ledger.Name.Equals("Reserves & Surplus", StringComparison.OrdinalIgnoreCase)
                    || ledger.Name.Equals("Retained Earnings", StringComparison.OrdinalIgnoreCase)
                    || ledger.Name.Equals("Profit & Loss A/c", StringComparison.OrdinalIgnoreCase))
                {
                    retainedEarningsLedger = newL;
                }
            }
        }

        // ── 5c. Carry-forward plug ────────────────────────────────────────────
        // Income and expense ledgers start the new year at zero, and the carried stock is
        // revalued; the year's result (plus the stock revaluation, unless stock is taken from
        // the ledgers) goes to one retained-earnings ledger so the opening balance sheet tallies.
        var stockBasis = await StockBasisResolver.ResolveAsync(_db, sourceCompany.Id, cancellationToken);

        // When stock is valued from the ledgers, no plug is added. Otherwise the plug is the
        // carried stock value minus the source opening stock value, rounded to two places.
        var stockPlug = stockBasis.UseLedger ? 0m
            : Math.Round(carriedStockValue - sourceOpeningStockValue, 2, MidpointRounding.AwayFromZero);
        // The stock plug is added to the year's result before posting, so the reported total
        // includes it.
        totalRetainedEarnings += stockPlug;

        // When the total is exactly zero, no retained-earnings ledger is created or changed.
        if (totalRetainedEarnings != 0)
        {
            // With no matching ledger, a new one is created under the first source group whose
            // name contains "Capital" or "Reserves".
            if (retainedEarningsLedger is null)
            {
                // Credit the year's P&L straight onto an equity ledger (under Capital / Reserves).
                var capitalGroup = sourceAccountGroups.FirstOrDefault(g =>
                    g.Name.Contains("Capital", StringComparison.OrdinalIgnoreCase) ||
                    g.Name.Contains("Reserves", StringComparison.OrdinalIgnoreCase));

                // The new id of that group, or else the first mapped group. This is Guid.Empty
                // only when groupMap is empty.
                Guid equityGroupId = capitalGroup is not null && groupMap.TryGetValue(capitalGroup.Id, out var cg2)
                    ? cg2
                    : groupMap.Values.FirstOrDefault();

                // Reached only when the new company has no copied groups, so a top-level Reserves
                // & Surplus group of nature Liability and normal balance Credit is created.
                if (equityGroupId == Guid.Empty)
                {
                    // Fallback: create a Reserves & Surplus group in the new company
                    var fallbackGroup = new BranoRel.Domain.Entities.Accounting.AccountGroup(
                        newCompany.Id, "Reserves & Surplus",
                        BranoRel.Domain.Enums.GroupNature.Liability,
                        BranoRel.Domain.Enums.BalanceType.Credit,
                        null, false, false);
                    _db.AccountGroups.Add(fallbackGroup);
                    equityGroupId = fallbackGroup.Id;
                }

                // The requested name, trimmed, or "Reserves & Surplus" when the request leaves it
                // blank.
                var retainedName = !string.IsNullOrWhiteSpace(request.RetainedEarningsLedgerName)
                    ? request.RetainedEarningsLedgerName.Trim() : "Reserves & Surplus";
                // A profit opens on the credit side and a loss on the debit side, with the amount
                // made positive.
                var retainedSide = totalRetainedEarnings >= 0 ? BalanceType.Credit : BalanceType.Debit;

                retainedEarningsLedger = new Ledger(newCompany.Id, retainedName, equityGroupId,
                    Math.Abs(totalRetainedEarnings), retainedSide);
                _db.Ledgers.Add(retainedEarningsLedger);
            }
            else
            {
                // Signs the matched ledger's opening balance with credit as positive and adds the
                // year's result to it. Example: Cr 5,000 with a loss of 1,200 gives Cr 3,800; Cr
                // 500 with a loss of 800 gives -300, so the ledger opens at Dr 300.
                var reToday = retainedEarningsLedger.OpeningBalanceType == BranoRel.Domain.Enums.BalanceType.Credit
                    ? retainedEarningsLedger.OpeningBalance : -retainedEarningsLedger.OpeningBalance;
                var reNet = reToday + totalRetainedEarnings;
                if (reNet >= 0)
                    retainedEarningsLedger.SetOpeningBalance(Math.Round(reNet, 2, MidpointRounding.AwayFromZero),
                        BranoRel.Domain.Enums.BalanceType.Credit);
                else
                    retainedEarningsLedger.SetOpeningBalance(Math.Round(Math.Abs(reNet), 2, MidpointRounding.AwayFromZero),
                        BranoRel.Domain.Enums.BalanceType.Debit);
            }
        }

        // ── 6. Copy Voucher Types ─────────────────────────────────────────────
        var sourceVoucherTypes = await _db.VoucherTypes.AsNoTracking()
            .Where(vt => vt.CompanyId == sourceCompany.Id)
            .ToListAsync(cancellationToken);

        // Maps to the new VoucherType objects rather than their ids, because voucher copying needs
        // the new Id and number advancing needs the entity itself.
        var voucherTypeMap = new Dictionary<Guid, VoucherType>();
        foreach (var vt in sourceVoucherTypes)
        {
            // Name, category, system flag and default flag are copied unchanged.
            var newVt = new VoucherType(
                newCompany.Id,
                vt.Name,
                vt.Category,
                vt.IsSystemDefined,
                vt.IsDefault);

            // Numbering method, prefix, suffix, yearly reset, width and zero-fill are taken from
            // the source type.
            newVt.ConfigureNumbering(
                vt.NumberingMethod, vt.Prefix, vt.Suffix,
                vt.ResetNumberingEachFinancialYear, 1, vt.NumberWidth, vt.FillWithZero);
            // Print details, the approval requirement and the narration requirement are copied
            // unchanged.
            newVt.SetPrintDetails(vt.Abbreviation, vt.PrintTitle, vt.Declaration, vt.Jurisdiction);
            newVt.SetApprovalRequired(vt.IsApprovalRequired);
            newVt.SetNarrationMandatory(vt.IsNarrationMandatory);

            // The default ledger is set only when it maps to a copied ledger; otherwise the new
            // type has none.
            if (vt.DefaultLedgerId.HasValue && newLedgerMap.TryGetValue(vt.DefaultLedgerId.Value, out var newDefLedgerId))
                newVt.SetDefaultLedger(newDefLedgerId);

            // Inactive source types stay inactive.
            if (!vt.IsActive) newVt.Deactivate();

            _db.VoucherTypes.Add(newVt);
            // Every source type is added to the map, so voucher copying can find the type of any
            // source voucher.
            voucherTypeMap[vt.Id] = newVt;
        }

        // ── 7. Carry forward vouchers dated on or after the cut-off date ─────
        var voucherCount = await CarryForwardVouchersAsync(
            sourceCompany.Id, newCompany.Id, cutOffDate,
            voucherTypeMap, newLedgerMap, stockItemMap, sourceVoucherTypes, cancellationToken);

        // ── 8. Open service jobs ─────────────────────────────────────────────
        // Jobs that are neither deleted, cancelled nor delivered move to the new company.
        var sourceOpenJobs = await _db.ServiceJobs.AsNoTracking()
            .Where(j => j.CompanyId == sourceCompany.Id && !j.IsDeleted
                        && j.Status != ServiceJobStatus.Cancelled
                        && j.Status != ServiceJobStatus.Delivered)
            .ToListAsync(cancellationToken);
        // Each open job is re-created through CarryForwardTo with its customer, item and sent-to
        // ledger remapped. A reference with no mapping becomes null, and the job is labelled
        // "Year-end split".
        foreach (var job in sourceOpenJobs)
        {
            _db.ServiceJobs.Add(job.CarryForwardTo(
                newCompany.Id,
                MapOptionalGuid(newLedgerMap, job.CustomerLedgerId),
                MapOptionalGuid(stockItemMap, job.StockItemId),
                MapOptionalGuid(newLedgerMap, job.SentToLedgerId),
                by: "Year-end split"));
        }

        // ── 9. Master preferences (price lists, BOM) ─────────────────────────
        if (request.CopyMasterPreferences)
        {
            // Price lists are loaded with their items so each item can be remapped to the carried
            // stock item.
            var sourcePriceLists = await _db.PriceLists.AsNoTracking()
                .Include(p => p.Items)
                .Where(p => p.CompanyId == sourceCompany.Id)
                .ToListAsync(cancellationToken);
            foreach (var pl in sourcePriceLists)
            {
                // Name, slabs, start and end dates and the active flag are copied unchanged.
                var newPl = new BranoRel.Domain.Entities.Inventory.PriceList(
                    newCompany.Id, pl.Name, pl.SlabsJson, pl.StartDate, pl.EndDate, pl.IsActive);
                foreach (var item in pl.Items)
                {
                    // Items whose stock item was not carried over are left out of the new list.
                    if (stockItemMap.TryGetValue(item.StockItemId, out var newItemId))
                    {
                        var newItem = new BranoRel.Domain.Entities.Inventory.PriceListItem(
                            newPl.Id, newItemId, item.SlabName, item.Rate);
                        // Items are attached to the new list before it is added, so they are saved
                        // together with it.
                        newPl.Items.Add(newItem);
                    }
                }
                _db.PriceLists.Add(newPl);
            }

            // Bills of material are loaded with their components so both the output item and the
            // components can be remapped.
            var sourceBoms = await _db.BillOfMaterials.AsNoTracking()
                .Include(b => b.Components)
                .Where(b => b.CompanyId == sourceCompany.Id)
                .ToListAsync(cancellationToken);
            foreach (var bom in sourceBoms)
            {
                // A bill whose output item was not carried over is skipped entirely.
                if (!stockItemMap.TryGetValue(bom.StockItemId, out var newStockId)) continue;
                // The output unit is remapped, becoming null when the unit has no mapping.
                var newOutputUnitId = bom.UnitId.HasValue && unitMap.TryGetValue(bom.UnitId.Value, out var bu) ? bu : (Guid?)null;
                var newBom = new BranoRel.Domain.Entities.Inventory.BillOfMaterial(
                    newCompany.Id, newStockId, bom.Name, bom.OutputQuantity, newOutputUnitId, bom.IsDefault);
                foreach (var component in bom.Components)
                {
                    // A component whose item was not carried over is dropped from the new bill,
                    // while the other components are still copied.
                    if (!stockItemMap.TryGetValue(component.ComponentStockItemId, out var newComponentId)) continue;
                    var newUnitId2 = component.UnitId.HasValue && unitMap.TryGetValue(component.UnitId.Value, out var cu) ? cu : (Guid?)null;
                    // Quantity and notes are kept, and the component's unit is remapped through
                    // unitMap.
                    newBom.AddComponent(newComponentId, component.Quantity, newUnitId2, component.Notes);
                }
                _db.BillOfMaterials.Add(newBom);
            }
        }

        // ── 10. Grant access to every user who can open the source company ───
        var adminUsers = await _db.Users
            .Include(u => u.CompanyAccess)
            .Where(u => u.CompanyAccess.Any(ca => ca.CompanyId == sourceCompany.Id))
            .ToListAsync(cancellationToken);

        // Every user with any access row for the source company gets access to the new company.
        foreach (var user in adminUsers)
        {
            user.GrantCompanyAccess(newCompany.Id);
        }

        // The one SaveChangesAsync in this handler, writing the new company and everything added
        // in all the steps above in a single call.
        await _db.SaveChangesAsync(cancellationToken);

        // Groups and units are counted from their maps, and unitMap includes any fallback units.
        // Ledgers, items and voucher types are counted from the source lists. The
        // retained-earnings figure already includes the stock plug.
        return new SplitCompanyYearEndResultDto(
            sourceCompany.Id,
            sourceCompany.Name,
            newCompany.Id,
            newCompany.Name,
            groupMap.Count,
            sourceLedgers.Count,
            sourceStockItems.Count,
            sourceVoucherTypes.Count,
            unitMap.Count,
            Math.Round(totalRetainedEarnings, 2, MidpointRounding.AwayFromZero),
            $"Created the new financial year company '{newCompany.Name}' with opening balances and stock carried forward from {request.SplitFromDate:dd-MMM-yyyy}" +
                (voucherCount > 0 ? $", and {voucherCount:N0} voucher(s) dated from then on copied into it." : ".") +
                (sourceOpenJobs.Count > 0 ? $" {sourceOpenJobs.Count:N0} open service job(s) carried over." : string.Empty),
            voucherCount,
            stockPlug);
    }

    /// <summary>
    /// Copies every voucher dated on or after the split date from the old company to the new
    /// one, remapping its ledger / item / voucher-type ids and keeping its status. Each new
    /// voucher type's running number is then advanced to the source type's current number.
    /// </summary>
    private async Task<int> CarryForwardVouchersAsync(
        Guid sourceCompanyId,
        Guid newCompanyId,
        DateOnly fromDate,
        Dictionary<Guid, VoucherType> voucherTypeMap,
        Dictionary<Guid, Guid> ledgerMap,
        Dictionary<Guid, Guid> stockItemMap,
        List<VoucherType> sourceVoucherTypes,
        CancellationToken ct)
    {
        // No status filter applies here, so drafts and other statuses are copied along with posted
        // vouchers. The vouchers are loaded with lines, bill allocations and item lines, in date
        // and creation order.
        var sourceVouchers = await _db.Vouchers.AsNoTracking()
            .Include(v => v.Lines).ThenInclude(l => l.BillAllocations)
            .Include(v => v.ItemLines)
            .Where(v => v.CompanyId == sourceCompanyId &&
                        v.VoucherDate >= fromDate)
            .OrderBy(v => v.VoucherDate).ThenBy(v => v.CreatedAtUtc)
            .ToListAsync(ct);

        // Counts the vouchers actually added, which is the number reported to the caller.
        int carriedForward = 0;

        foreach (var v in sourceVouchers)
        {
            // A voucher whose type has no mapping is skipped and not counted.
            if (!voucherTypeMap.TryGetValue(v.VoucherTypeId, out var newVoucherType)) continue;

            // Keeps the source voucher's number, date, narration and reference under the new
            // company and the new voucher type.
            var newVoucher = new Voucher(
                newCompanyId,
                newVoucherType.Id,
                v.VoucherNumber,
                v.VoucherDate,
                Guid.NewGuid(),
                v.Narration,
                v.ReferenceNumber);

            foreach (var line in v.Lines)
            {
                // Lines whose ledger was not carried over are dropped.
                if (!ledgerMap.TryGetValue(line.LedgerId, out var newLedgerId)) continue;
                var newLine = newVoucher.AddLine(newLedgerId, line.Side, line.Amount, line.Narration);

                // Bill allocations keep their reference type, bill reference, amount and due date
                // on the new line.
                foreach (var alloc in line.BillAllocations)
                    newLine.AllocateToBill(alloc.RefType, alloc.BillReference, alloc.Amount, alloc.DueDate);
            }

            foreach (var il in v.ItemLines)
            {
                // Item lines whose stock item was not carried over are dropped, while the
                // voucher's other lines are kept.
                if (!stockItemMap.TryGetValue(il.StockItemId, out var newStockItemId)) continue;
                newVoucher.AddItemLine(newStockItemId, il.Quantity, il.Rate, il.Amount, il.Narration, il.IsInward);
            }

            // The party ledger is set only when it maps to a copied ledger.
            if (v.PartyLedgerId.HasValue && ledgerMap.TryGetValue(v.PartyLedgerId.Value, out var newPartyLedgerId))
                newVoucher.SetPartyLedger(newPartyLedgerId);

            // Buyer / consignee / transport / cashier snapshots are copied as they were recorded.
            newVoucher.SetPartyDetails(
                v.BuyerName, v.BuyerAddress, v.BuyerState, v.BuyerGstin,
                v.ShipToSameAsBuyer, v.ConsigneeName, v.ConsigneeAddress, v.ConsigneeState, v.ConsigneeGstin,
                v.BuyerPincode, v.BuyerPhoneNumber, v.ConsigneePincode, v.ConsigneePhoneNumber);
            // Dispatch and transport details are copied unchanged.
            newVoucher.SetDispatchAndTransportDetails(
                v.DispatchFromAddress, v.DispatchFromPincode, v.DispatchFromState,
                v.TransportMode, v.VehicleNumber, v.VehicleType, v.TransporterId, v.TransporterName,
                v.TransportDocNo, v.TransportDocDate, v.DistanceKm);
            // Only the cashier's name is carried; the first argument is passed as null.
            if (!string.IsNullOrWhiteSpace(v.CashierName))
                newVoucher.SetCashierShift(null, v.CashierName);
            // The applicable date is set only when the source voucher has one.
            if (v.ApplicableDate.HasValue) newVoucher.SetApplicableDate(v.ApplicableDate);
            // E-invoice details are copied only when the source voucher has a non-blank IRN.
            if (!string.IsNullOrWhiteSpace(v.Irn))
                newVoucher.SetEInvoiceDetails(v.Irn, v.IrnAckNo, v.IrnAckDate, v.IrnQrCode);

            // Preserve whatever status the source voucher had.
            typeof(Voucher).GetProperty("Status")?.SetValue(newVoucher, v.Status);

            _db.Vouchers.Add(newVoucher);
            // The count goes up only for vouchers actually added.
            carriedForward++;
        }

        // Advance each new voucher type's running number past the numbers already used by the
        // copied vouchers, so the next voucher of that type doesn't reuse one.
        foreach (var sourceVT in sourceVoucherTypes)
        {
            // Every source type was mapped in step 6, so this skip exists only for types outside
            // the map.
            if (!voucherTypeMap.TryGetValue(sourceVT.Id, out var newVT)) continue;

            // Only types that have at least one voucher dated from the cut-off onward have their
            // counter moved.
            var copiedVouchers = sourceVouchers.Where(v => v.VoucherTypeId == sourceVT.Id).ToList();
            if (copiedVouchers.Count == 0) continue;

            // The counter moves to the source type's current number, not to the highest copied
            // number. For example, if the source is at 57, the new type continues from 57.
            newVT.AdvanceCurrentNumberTo(sourceVT.CurrentNumber);
        }

        // The number of vouchers actually added, used for the result message and count.
        return carriedForward;
    }

    // ── helpers ──────────────────────────────────────────────────────────

    internal static Guid? MapOptionalGuid(Dictionary<Guid, Guid> map, Guid? id)
        => id.HasValue && map.TryGetValue(id.Value, out var newId) ? newId : null;
}
