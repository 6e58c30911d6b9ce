/*
 * Restores a company from an encrypted backup payload as a brand-new company alongside the
 * existing ones. The handler decrypts the payload and settles on a unique name, then rebuilds
 * account groups, units, stock groups, categories, items, ledgers, voucher types, vouchers, price
 * lists and bills of materials in dependency order. Each step records old-to-new Id pairs in
 * dictionaries, and later steps translate their foreign keys through them. Everything is only
 * tracked on the context until a single SaveChangesAsync at the end, after admin users have been
 * granted access, and RestoreMessage summarises what was left out.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Security;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Application.Features.Designer.Layouts;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Companies.Commands;

/// <summary>
/// Rebuilds every restored entity under the new company's Id, so a backup can be restored
/// repeatedly without clashing with the rows it came from.
/// </summary>
public class RestoreCompanyCommandHandler : IRequestHandler<RestoreCompanyCommand, RestoreCompanyResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public RestoreCompanyCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    /// <summary>
    /// The steps run in a fixed order because each one reads maps filled by earlier ones. For
    /// example, ledgers need groupMap, and vouchers need voucherTypeMap, ledgerMap and
    /// stockItemMap. Validation failures throw before anything is saved.
    /// </summary>
    public async Task<RestoreCompanyResultDto> Handle(RestoreCompanyCommand request, CancellationToken cancellationToken)
    {
        // 1. Decrypt backup payload using the supplied password (default: "connect")
        var passwordToUse = string.IsNullOrWhiteSpace(request.Password) ? "connect" : request.Password!;
        // A blank or whitespace-only password falls back to the built-in default rather than being
        // passed through.
        var backup = BackupEncryptionHelper.DecryptBackup(request.BackupPayload, passwordToUse);

        // A null backup, a missing company header, or a blank company name all reject the restore
        // before the database is queried.
        if (backup is null || backup.Company is null || string.IsNullOrWhiteSpace(backup.Company.Name))
        {
            throw new ValidationException("The backup file contains invalid or incomplete company header data.");
        }

        // 2. Determine company name (may be overridden or suffix appended)
        var targetName = !string.IsNullOrWhiteSpace(request.TargetCompanyName) 
            ? request.TargetCompanyName.Trim() 
            : backup.Company.Name.Trim();

        // Both sides are lower-cased, so "ACME" collides with an existing "Acme".
        var existsInDb = await _db.Companies.AnyAsync(c => c.Name.ToLower() == targetName.ToLower(), cancellationToken);
        if (existsInDb)
        {
            // Auto-suffixing only happens when the name came from the backup. A colliding name
            // that the caller supplied explicitly is an error instead.
            if (string.IsNullOrWhiteSpace(request.TargetCompanyName))
            {
                // Iteratively find a free candidate name to guarantee no collisions on repeated restores
                var counter = 1;
                // The first candidate carries no number and numbered ones start at 2. If "Acme"
                // and "Acme (Restored)" both exist, the loop tries "Acme (Restored 2)" next, then
                // 3, and so on.
                var candidate = targetName + " (Restored)";
                while (await _db.Companies.AnyAsync(c => c.Name.ToLower() == candidate.ToLower(), cancellationToken))
                {
                    candidate = $"{targetName} (Restored {++counter})";
                }
                targetName = candidate;
            }
            else
            {
                throw new ValidationException($"A company with name '{targetName}' already exists. Please choose a distinct name for the restored company.");
            }
        }

        // 3. Create new company tenant record
        var company = new Company(
            targetName,
            backup.Company.BooksBeginningFrom,
            backup.Company.CurrentFinancialYearFrom);

        // The deduplicated targetName is passed again here so the profile name matches the
        // constructor name. A null backup country becomes "India".
        company.UpdateProfile(
            name: targetName,
            mailingName: backup.Company.MailingName,
            address: backup.Company.Address,
            state: backup.Company.State,
            country: backup.Company.Country ?? "India",
            pinCode: backup.Company.PinCode,
            phoneNumber: backup.Company.PhoneNumber,
            email: backup.Company.Email);

        company.UpdateStatutoryDetails(
            gstin: backup.Company.Gstin,
            pan: backup.Company.Pan,
            tan: backup.Company.Tan,
            cin: backup.Company.Cin);

        company.ConfigureFeatures(
            gst: backup.Company.IsGstEnabled,
            tds: backup.Company.IsTdsEnabled,
            tcs: backup.Company.IsTcsEnabled,
            payroll: backup.Company.IsPayrollEnabled,
            costCentres: backup.Company.IsCostCentresEnabled,
            batchTracking: backup.Company.IsBatchTrackingEnabled,
            multiCurrency: backup.Company.IsMultiCurrencyEnabled);

        // Add only starts tracking the company. No row is written until SaveChangesAsync at the
        // end of Handle.
        _db.Companies.Add(company);

        // Create default print-layout samples for the restored company.
        PrintLayoutSamples.AddToNewCompany(_db, company.Id);

        // 4. Mapping dictionaries to reconstruct instances with foreign keys and preserve relationships
        var groupMap = new Dictionary<Guid, Guid>();
        // Each map goes from a backup Id to the matching new entity's Id, read right after
        // construction. A failed lookup later means the reference is dropped or replaced by a
        // fallback. The map Counts are also reported in the result.
        var unitMap = new Dictionary<Guid, Guid>();
        var stockGroupMap = new Dictionary<Guid, Guid>();
        var stockItemMap = new Dictionary<Guid, Guid>();
        var ledgerMap = new Dictionary<Guid, Guid>();
        var voucherTypeMap = new Dictionary<Guid, Guid>();

        // 5. Map Account Groups (prevents circular parent dependency issues by resolving backups in two passes)
        if (backup.AccountGroups is not null && backup.AccountGroups.Count > 0)
        {
            // Only groups that name a parent are queued for the second pass.
            var groupsWithParents = new List<(BackupAccountGroup Backup, AccountGroup New)>();

            foreach (var g in backup.AccountGroups)
            {
                var ag = new AccountGroup(
                    company.Id,
                    g.Name.Trim(),
                    g.Nature,
                    g.NormalBalance,
                    isSystemDefined: g.IsSystemDefined,
                    affectsGrossProfit: g.AffectsGrossProfit);

                // The mapping is recorded before any parent is resolved, so the second pass can
                // find parents listed anywhere in the backup.
                groupMap[g.Id] = ag.Id;
                if (g.ParentGroupId.HasValue)
                {
                    groupsWithParents.Add((g, ag));
                }

                _db.AccountGroups.Add(ag);
            }

            // The second pass runs once every group is mapped, so a child listed before its parent
            // still links up. A parent Id absent from the backup leaves the group at top level.
            foreach (var (backupG, newAg) in groupsWithParents)
            {
                if (groupMap.TryGetValue(backupG.ParentGroupId!.Value, out var newParentId))
                {
                    // ParentGroupId is written through reflection, which can reach a non-public
                    // setter. If no property has that name, GetProperty returns null and the
                    // parent is silently not set.
                    typeof(AccountGroup).GetProperty("ParentGroupId")?.SetValue(newAg, newParentId);
                }
            }
        }

        // 6. Restore Inventory Units
        if (backup.Units is not null && backup.Units.Count > 0)
        {
            foreach (var u in backup.Units)
            {
                // The unit's new Id is recorded so stock items and alternate units can be
                // translated to it.
                var unit = new UnitOfMeasure(company.Id, u.Symbol.Trim(), u.Name.Trim(), u.DecimalPlaces);
                unitMap[u.Id] = unit.Id;
                _db.Units.Add(unit);
            }
        }

        // 7. Restore Stock Item Groups
        if (backup.StockItemGroups is not null && backup.StockItemGroups.Count > 0)
        {
            // This uses the same two-pass approach as account groups: all stock groups are created
            // and mapped first, then parents are linked.
            var groupsWithParents = new List<(BackupStockItemGroup Backup, StockItemGroup New)>();

            foreach (var g in backup.StockItemGroups)
            {
                var sg = new StockItemGroup(company.Id, g.Name.Trim());
                stockGroupMap[g.Id] = sg.Id;

                if (g.ParentGroupId.HasValue)
                {
                    groupsWithParents.Add((g, sg));
                }

                _db.StockItemGroups.Add(sg);
            }

            // A parent Id that is not among the backup's stock groups leaves that group without a
            // parent.
            foreach (var (backupG, newSg) in groupsWithParents)
            {
                if (stockGroupMap.TryGetValue(backupG.ParentGroupId!.Value, out var newParentId))
                {
                    // This uses reflection in the same way as account groups, and is likewise a
                    // silent no-op if the property name is not found.
                    typeof(StockItemGroup).GetProperty("ParentGroupId")?.SetValue(newSg, newParentId);
                }
            }
        }

        // 7a. Restore stock categories — same two-pass parent resolution as account groups,
        //     since a category may reference a parent that comes later in the file.
        var stockCategoryMap = new Dictionary<Guid, Guid>();
        if (backup.StockCategories is not null && backup.StockCategories.Count > 0)
        {
            var withParents = new List<(BackupStockCategory Backup, StockCategory New)>();
            // Categories with blank names are skipped and never mapped. Items or child categories
            // pointing at them end up with no category or parent.
            foreach (var c in backup.StockCategories.Where(c => !string.IsNullOrWhiteSpace(c.Name)))
            {
                var cat = new StockCategory(company.Id, c.Name.Trim(), c.Code, productType: c.ProductType);
                stockCategoryMap[c.Id] = cat.Id;
                // Every category is queued here, unlike groups. Whether it has a parent is checked
                // in the second loop.
                withParents.Add((c, cat));
                _db.StockCategories.Add(cat);
            }
            foreach (var (backupC, newCat) in withParents)
            {
                // The inequality check stops a category that lists its own backup Id as parent
                // from becoming its own parent.
                if (backupC.ParentCategoryId.HasValue && stockCategoryMap.TryGetValue(backupC.ParentCategoryId.Value, out var newParentId) && newParentId != newCat.Id)
                {
                    typeof(StockCategory).GetProperty("ParentCategoryId")?.SetValue(newCat, newParentId);
                }
            }
        }

        // 8. Restore Stock Items
        if (backup.StockItems is not null && backup.StockItems.Count > 0)
        {
            foreach (var i in backup.StockItems)
            {
                // Fallback guard for unknown units
                var resolvedUnitId = unitMap.TryGetValue(i.UnitId, out var mappedU) 
                    ? mappedU 
                    : unitMap.Values.FirstOrDefault();

                // This branch only runs when no unit was restored. Mapping the missing Id to the
                // new "Nos" unit makes later items reuse it through the fallback instead of
                // creating another. The added unit is also counted in unitMap.Count.
                if (resolvedUnitId == Guid.Empty)
                {
                    var defaultUnit = new UnitOfMeasure(company.Id, "Nos", "Numbers", 0);
                    _db.Units.Add(defaultUnit);
                    unitMap[i.UnitId] = defaultUnit.Id;
                    resolvedUnitId = defaultUnit.Id;
                }

                // An item group that is absent or unmapped leaves the item ungrouped rather than
                // failing.
                var resolvedGroupId = i.ItemGroupId.HasValue && stockGroupMap.TryGetValue(i.ItemGroupId.Value, out var mappedG) 
                    ? mappedG 
                    : (Guid?)null;

                var item = new StockItem(
                    company.Id,
                    i.Name.Trim(),
                    resolvedUnitId,
                    i.SalesRate,
                    i.PurchaseRate,
                    i.OpeningStockQty,
                    i.OpeningStockRate,
                    i.HsnCode,
                    i.GstRatePercent,
                    i.Aliases,
                    i.PartNumber,
                    i.Barcode,
                    itemGroupId: resolvedGroupId,
                    isFavorite: i.IsFavorite);

                // The secondary unit (e.g. Boxes of 12), MRP, reorder level and the item's stock
                // category / product type are each applied only when the backup actually has them.
                if (i.AlternateUnitId.HasValue && unitMap.TryGetValue(i.AlternateUnitId.Value, out var altUnitId) && altUnitId != resolvedUnitId
                    && i.AlternateUnitConversionFactor is > 0m)
                {
                    // The alternate unit is applied only when it maps to a known unit, differs
                    // from the base unit, and has a factor above zero. For example, a factor of 12
                    // with distinct units passes, while 0 or null is ignored.
                    item.SetAlternateUnit(altUnitId, i.AlternateUnitConversionFactor);
                }

                // An MRP of zero or below becomes null. The reorder level is clamped to at least
                // zero, and nothing is called when neither value is positive.
                if (i.Mrp is > 0m || i.ReorderLevel > 0m)
                {
                    item.SetRetailLimits(i.Mrp is > 0m ? i.Mrp : (decimal?)null, Math.Max(0m, i.ReorderLevel));
                }

                if (!string.IsNullOrWhiteSpace(i.Description))
                {
                    item.SetDescription(i.Description);
                }

                // An unmapped or absent StockCategoryId becomes null, but the text Category and
                // ProductType can still be set on their own.
                var resolvedCategoryId = i.StockCategoryId.HasValue && stockCategoryMap.TryGetValue(i.StockCategoryId.Value, out var mappedCat)
                    ? mappedCat
                    : (Guid?)null;
                if (resolvedCategoryId.HasValue || !string.IsNullOrWhiteSpace(i.Category) || !string.IsNullOrWhiteSpace(i.ProductType))
                {
                    item.SetCategory(resolvedCategoryId, i.Category, i.ProductType);
                }

                // The item's cost-tracking method and per-method standard costs.
                if (i.CostingMethod is { } cm && Enum.IsDefined(cm))
                {
                    // Values that are not named members of the costing enum are ignored, leaving
                    // whatever costing method the item already has.
                    item.SetCostingMethod(cm);
                }
                if (!string.IsNullOrWhiteSpace(i.StandardCostsJson))
                {
                    // The JSON string is handed over as stored and is not parsed here.
                    item.SetStandardCosts(i.StandardCostsJson);
                }

                // Items are built active and only deactivated afterwards when the backup marks
                // them inactive.
                if (!i.IsActive)
                {
                    item.Deactivate();
                }

                // Only fully built items are mapped, so vouchers, price lists and BOMs can
                // reference them.
                stockItemMap[i.Id] = item.Id;
                _db.StockItems.Add(item);
            }
        }

        // 9. Restore Ledgers
        if (backup.Ledgers is not null && backup.Ledgers.Count > 0)
        {
            // Ledgers come after groups because each one must resolve its AccountGroupId through
            // groupMap.
            foreach (var l in backup.Ledgers)
            {
                // Fallback guard for unknown groups
                var resolvedGroupId = groupMap.TryGetValue(l.AccountGroupId, out var mappedG) 
                    ? mappedG 
                    : groupMap.Values.FirstOrDefault();

                // Mapping the missing group Id to the new group means later ledgers fall back to
                // it through groupMap.Values instead of creating more. The group is also included
                // in groupMap.Count.
                if (resolvedGroupId == Guid.Empty)
                {
                    // Create a clean General Accounts group if none was mapped
                    var fallbackGroup = new AccountGroup(company.Id, "General Accounts", Domain.Enums.GroupNature.Assets, Domain.Enums.BalanceType.Credit);
                    _db.AccountGroups.Add(fallbackGroup);
                    groupMap[l.AccountGroupId] = fallbackGroup.Id;
                    resolvedGroupId = fallbackGroup.Id;
                }

                // The opening balance and its side are copied unchanged from the backup.
                var ledger = new Ledger(
                    company.Id,
                    l.Name.Trim(),
                    resolvedGroupId,
                    l.OpeningBalance,
                    l.OpeningBalanceType);

                // Credit limit and period are applied together with the tracking flags, whatever
                // their values.
                ledger.ConfigureBehaviour(
                    l.IsBillWiseTrackingEnabled,
                    l.IsCostCentresApplicable,
                    l.IsInterestApplicable,
                    l.CreditLimit,
                    l.CreditPeriodDays);

                // Party and bank details are always applied, even when every field is null.
                ledger.SetPartyDetails(l.Address, l.State, l.PinCode, l.Gstin, l.GstRegistrationType, l.Pan, l.Email, l.PhoneNumber);
                ledger.SetBankDetails(l.BankName, l.BankAccountNumber, l.BankIfsc, l.BankBranch);
                if (!string.IsNullOrWhiteSpace(l.Alias))
                {
                    ledger.SetAlias(l.Alias);
                }

                // Registration GST rate, when the backup has it.
                if (l.GstRatePercent.HasValue)
                {
                    // The rate is only set when present, so a null in the backup leaves the
                    // ledger's default untouched.
                    ledger.SetGstRatePercent(l.GstRatePercent);
                }

                // The ledger's income-tax (TDS/TCS) configuration.
                if (l.IsTdsDeductable || l.IsTcsCollectable)
                {
                    // The TDS/TCS settings are skipped entirely unless at least one of the two
                    // flags is on, so sections and rates on a ledger with both flags off are not
                    // restored.
                    ledger.SetTdsTcsConfig(l.IsTdsDeductable, l.TdsSection, l.TdsRatePercent, l.IsTcsCollectable, l.TcsSection, l.TcsRatePercent);
                }

                if (l.ContactPerson != null || l.Country != null || l.Website != null || l.Industry != null || l.CrmStatus != null || l.CustomerSubgroup != null || l.AssignedExecutive != null)
                {
                    // The final argument is passed as null because the backup carries no value for
                    // it.
                    ledger.SetCrmAndMarketFields(l.ContactPerson, l.Country, l.Website, l.Industry, l.CrmStatus, l.CustomerSubgroup, l.AssignedExecutive, null);
                }

                if (!l.IsActive)
                {
                    ledger.Deactivate();
                }

                // The ledger's mapping feeds voucher lines and party-ledger links in the voucher
                // step.
                ledgerMap[l.Id] = ledger.Id;
                _db.Ledgers.Add(ledger);
            }
        }

        // 10. Restore Voucher Types
        if (backup.VoucherTypes is not null && backup.VoucherTypes.Count > 0)
        {
            foreach (var vt in backup.VoucherTypes)
            {
                // System-defined and default flags are carried over unchanged from the backup.
                var voucherType = new VoucherType(
                    company.Id,
                    vt.Name.Trim(),
                    vt.Category,
                    vt.IsSystemDefined,
                    vt.IsDefault);

                // Numbering settings are restored before the current counter so that the counter
                // is set last.
                voucherType.ConfigureNumbering(
                    vt.NumberingMethod,
                    vt.Prefix,
                    vt.Suffix,
                    vt.ResetNumberingEachFinancialYear,
                    vt.StartingNumber,
                    vt.NumberWidth,
                    vt.FillWithZero);

                // CurrentNumber is written through reflection, so numbering resumes where the
                // backup left off rather than from StartingNumber. A missing property makes this a
                // silent no-op.
                typeof(VoucherType).GetProperty("CurrentNumber")?.SetValue(voucherType, vt.CurrentNumber);
                voucherType.SetApprovalRequired(vt.IsApprovalRequired);
                voucherType.SetNarrationMandatory(vt.IsNarrationMandatory);

                // Print details are applied only when at least one of the four fields is present.
                if (vt.Abbreviation is not null || vt.PrintTitle is not null || vt.Declaration is not null || vt.Jurisdiction is not null)
                {
                    voucherType.SetPrintDetails(vt.Abbreviation, vt.PrintTitle, vt.Declaration, vt.Jurisdiction);
                }

                if (!vt.IsActive)
                {
                    voucherType.Deactivate();
                }

                // Vouchers whose type is not mapped here are skipped in the next step.
                voucherTypeMap[vt.Id] = voucherType.Id;
                _db.VoucherTypes.Add(voucherType);
            }
        }

        // 11. Restore Vouchers and Lines
        var vouchersRestored = 0;
        // These counters feed only the result message. Lines with a non-positive amount or
        // quantity are dropped without being counted.
        var vouchersSkipped = 0;
        var linesDropped = 0;
        if (backup.Vouchers is not null && backup.Vouchers.Count > 0)
        {
            foreach (var v in backup.Vouchers)
            {
                // A voucher whose type is missing from the backup is skipped whole, including its
                // lines.
                if (!voucherTypeMap.TryGetValue(v.VoucherTypeId, out var newVtId))
                {
                    // Voucher type not in the backup — skip
                    vouchersSkipped++;
                    continue;
                }

                // A fresh Guid is generated per voucher here rather than being taken from the
                // backup.
                var voucher = new Voucher(
                    company.Id,
                    newVtId,
                    v.VoucherNumber,
                    v.VoucherDate,
                    Guid.NewGuid(),
                    v.Narration,
                    v.ReferenceNumber);

                if (v.Lines is not null)
                {
                    foreach (var line in v.Lines)
                    {
                        // A line whose ledger was not restored is dropped and counted in
                        // linesDropped.
                        if (!ledgerMap.TryGetValue(line.LedgerId, out var newLedgerId))
                        {
                            // Ledger not in the backup's ledger table — skip
                            linesDropped++;
                            continue;
                        }
                        // Zero or negative amounts are skipped silently and are not added to
                        // linesDropped.
                        if (line.Amount <= 0) continue;

                        // The new line is kept so its bill allocations can be attached to it.
                        var newLine = voucher.AddLine(newLedgerId, line.Side, line.Amount, line.Narration);

                        // Restore bill-wise allocations (new ledger-line id, original reference keys)
                        if (line.BillAllocations is not null)
                        {
                            foreach (var allocation in line.BillAllocations)
                            {
                                // Allocations with a blank reference or a non-positive amount are
                                // dropped silently.
                                if (!string.IsNullOrWhiteSpace(allocation.BillReference) && allocation.Amount > 0)
                                {
                                    newLine.AllocateToBill(allocation.RefType, allocation.BillReference, allocation.Amount, allocation.DueDate);
                                }
                            }
                        }
                    }
                }

                if (v.ItemLines is not null)
                {
                    foreach (var item in v.ItemLines)
                    {
                        // An item line whose stock item was not restored is counted in
                        // linesDropped.
                        if (!stockItemMap.TryGetValue(item.StockItemId, out var newItemId))
                        {
                            // Item not in the backup's item table — skip
                            linesDropped++;
                            continue;
                        }
                        // Zero or negative quantities are skipped without counting.
                        if (item.Quantity <= 0) continue;

                        voucher.AddItemLine(newItemId, item.Quantity, item.Rate, item.Amount, item.Narration, item.IsInward);
                    }
                }

                // Remap party ledger
                if (v.PartyLedgerId.HasValue && ledgerMap.TryGetValue(v.PartyLedgerId.Value, out var newPartyLedgerId))
                {
                    // An unmapped party ledger leaves the voucher without one, and no counter
                    // records this.
                    voucher.SetPartyLedger(newPartyLedgerId);
                }

                // Restore trade/invoice header + dispatch & transport details (GST invoice/challan)
                if (v.BuyerName is not null || v.BuyerAddress is not null || v.BuyerGstin is not null || v.ConsigneeName is not null)
                {
                    // This runs only when buyer name, address, GSTIN or consignee name is present.
                    // Other buyer or consignee fields on their own do not trigger it.
                    voucher.SetPartyDetails(v.BuyerName, v.BuyerAddress, v.BuyerState, v.BuyerGstin, v.ShipToSameAsBuyer, v.ConsigneeName, v.ConsigneeAddress, v.ConsigneeState, v.ConsigneeGstin, v.BuyerPincode, v.BuyerPhoneNumber, v.ConsigneePincode, v.ConsigneePhoneNumber);
                }
                if (v.DispatchFromAddress is not null || v.TransportMode is not null || v.VehicleNumber is not null || v.TransporterName is not null || v.TransportDocNo is not null || v.DistanceKm.HasValue)
                {
                    // This runs when any dispatch-from address, mode, vehicle, transporter,
                    // document number or distance is present.
                    voucher.SetDispatchAndTransportDetails(v.DispatchFromAddress, v.DispatchFromPincode, v.DispatchFromState, v.TransportMode, v.VehicleNumber, v.VehicleType, v.TransporterId, v.TransporterName, v.TransportDocNo, v.TransportDocDate, v.DistanceKm);
                }

                // Restore POS / e-Invoice / status fields (CashierName preserved even without a resolvable Id)
                if (!string.IsNullOrWhiteSpace(v.CashierName))
                {
                    // The shift Id is passed as null and only the cashier's name is restored.
                    voucher.SetCashierShift(null, v.CashierName);
                }
                if (v.ApplicableDate.HasValue)
                {
                    // The applicable date is set only when the backup has one.
                    voucher.SetApplicableDate(v.ApplicableDate);
                }
                if (!string.IsNullOrWhiteSpace(v.Irn))
                {
                    // E-invoice details are restored only when an IRN exists, and the
                    // acknowledgement fields are carried along with it.
                    voucher.SetEInvoiceDetails(v.Irn, v.IrnAckNo, v.IrnAckDate, v.IrnQrCode);
                }

                // Restore the backed-up status via the private setter.
                typeof(Voucher).GetProperty("Status")?.SetValue(voucher, v.Status);

                // Only vouchers that reach this point are counted as restored.
                _db.Vouchers.Add(voucher);
                vouchersRestored++;
            }
        }

        // 12. Restore Price Lists
        if (backup.PriceLists is not null && backup.PriceLists.Count > 0)
        {
            foreach (var pl in backup.PriceLists)
            {
                // A null slab definition is stored as an empty JSON array.
                var priceList = new PriceList(company.Id, pl.Name.Trim(), pl.SlabsJson ?? "[]", pl.StartDate, pl.EndDate, true);
                if (pl.Items is not null)
                {
                    foreach (var item in pl.Items)
                    {
                        // Price list items whose stock item is unmapped are dropped without
                        // counting.
                        if (stockItemMap.TryGetValue(item.StockItemId, out var newItemId))
                        {
                            // The item is linked to the new price list's Id and to the remapped
                            // stock item.
                            priceList.Items.Add(new PriceListItem(priceList.Id, newItemId, item.SlabName, item.Rate));
                        }
                    }
                }
                _db.PriceLists.Add(priceList);
            }
        }

        // 13. Restore Bill of Materials
        if (backup.BillOfMaterials is not null && backup.BillOfMaterials.Count > 0)
        {
            foreach (var bom in backup.BillOfMaterials)
            {
                // A BOM whose finished item is unmapped is skipped entirely.
                if (!stockItemMap.TryGetValue(bom.StockItemId, out var newParentId)) continue;

                // The name is trimmed and the output quantity is carried over from the backup.
                var billOfMaterial = new BillOfMaterial(company.Id, newParentId, bom.Name.Trim(), bom.OutputQuantity, null, true);
                if (bom.Components is not null)
                {
                    foreach (var comp in bom.Components)
                    {
                        // Components with unmapped stock items are left out, so a BOM can be
                        // restored with fewer components than it had.
                        if (stockItemMap.TryGetValue(comp.ComponentStockItemId, out var newCompId))
                        {
                            billOfMaterial.AddComponent(newCompId, comp.Quantity, notes: comp.Notes);
                        }
                    }
                }
                _db.BillOfMaterials.Add(billOfMaterial);
            }
        }

        // 14. Grant the current user and all admin users access to the restored company to prevent 403 Forbidden upon switch
        if (_currentUser.UserId.HasValue)
        {
            // CompanyAccess is loaded so the duplicate check below can see existing grants. A user
            // Id with no matching user is ignored.
            var currentUserAccount = await _db.Users.Include(u => u.CompanyAccess).FirstOrDefaultAsync(u => u.Id == _currentUser.UserId.Value, cancellationToken);
            if (currentUserAccount is not null)
            {
                // Access is granted only when none exists yet for the new company. This check does
                // not require the user to be active.
                if (!currentUserAccount.CompanyAccess.Any(ca => ca.CompanyId == company.Id))
                {
                    currentUserAccount.GrantCompanyAccess(company.Id);
                }
            }
        }

        // Admin roles are matched by their exact names "Owner" and "Administrator".
        var adminRoleIds = await _db.Roles
            .Where(r => r.Name == "Owner" || r.Name == "Administrator")
            .Select(r => r.Id)
            .ToListAsync(cancellationToken);

        // Only active users holding one of those roles are included.
        var adminUsers = await _db.Users
            .Include(u => u.CompanyAccess)
            .Include(u => u.UserRoles)
            .Where(u => u.IsActive && u.UserRoles.Any(ur => adminRoleIds.Contains(ur.RoleId)))
            .ToListAsync(cancellationToken);

        foreach (var adminUser in adminUsers)
        {
            // The check skips any admin whose loaded access already includes the new company.
            if (!adminUser.CompanyAccess.Any(ca => ca.CompanyId == company.Id))
            {
                adminUser.GrantCompanyAccess(company.Id);
            }
        }

        // 15. Commit all operations in a single transaction
        await _db.SaveChangesAsync(cancellationToken);

        // Entity counts come from the maps, while price list and BOM counts are the backup's list
        // sizes, which include entries skipped above.
        return new RestoreCompanyResultDto(
            company.Id,
            company.Name,
            groupMap.Count,
            ledgerMap.Count,
            unitMap.Count,
            stockGroupMap.Count,
            stockItemMap.Count,
            voucherTypeMap.Count,
            vouchersRestored,
            backup.PriceLists?.Count ?? 0,
            backup.BillOfMaterials?.Count ?? 0,
            RestoreMessage(company.Name, backup.ExportVersion, vouchersRestored, vouchersSkipped, linesDropped));
    }

    /// <summary>
    /// Builds the restore-result sentence, calling out anything that was left out of the
    /// restored copy. Version 2.0 backups predate the export carrying these fields, so the
    /// restored copy missing them is expected and explained rather than surprising.
    /// An absent version is treated as 2.0 for the same reason.
    /// </summary>
    internal static string RestoreMessage(string name, string? version, int restored, int skipped, int linesDropped)
    {
        // N0 formats with group separators and no decimals in the current culture. For example,
        // 1234 reads "1,234" under en-US.
        var message = $"Company '{name}' was restored from the backup with {restored:N0} voucher(s).";

        // Each clause is appended only when its count is positive. A clean restore of a newer
        // backup yields just the first sentence.
        if (skipped > 0)
        {
            message += $" {skipped:N0} voucher(s) were left out because their voucher type is not in the backup.";
        }
        if (linesDropped > 0)
        {
            message += $" {linesDropped:N0} line(s) were left out because their ledger or item is not in the backup.";
        }
        // The comparison is exact and ordinal, so "2.0" matches but "2.00" or " 2.0" do not. A
        // null, empty or whitespace version also triggers the note.
        if (string.Equals(version, "2.0", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(version))
        {
            message += " This is an older backup (2.0): bill party / buyer details, ledger credit terms and item MRP, categories and alternate units were not saved in it.";
        }

        return message;
    }
}
