/*
 * Builds a complete backup snapshot of one company's data for export, without writing anything
 * back. Handle first loads the company and stops with NotFoundException if the id is unknown. It
 * then fills a CompanyBackupDto with a header copied from the company and adds read-only
 * projections of account groups, ledgers, units, stock groups, categories, items, voucher types,
 * vouchers with their nested lines, price lists and bills of materials. Each of these is filtered
 * by the company's id and fetched by its own awaited query. The last-activity stamp comes from the
 * static LastTransactionAtUtcAsync, which can also be called on its own with any context.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Companies.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Companies.Queries;

/// <summary>
/// Answers an ExportCompanyBackupQuery through MediatR's request pipeline with a CompanyBackupDto.
/// It holds no state between requests beyond the injected context.
/// </summary>
public class ExportCompanyBackupQueryHandler : IRequestHandler<ExportCompanyBackupQuery, CompanyBackupDto>
{
    /// <summary>
    /// The only data source. Every query in Handle goes through it, and the same instance is passed
    /// to LastTransactionAtUtcAsync so the activity stamp is read from the same context as the
    /// exported rows.
    /// </summary>
    private readonly IApplicationDbContext _db;

    /// <summary>
    /// Receives the context from the container. The handler stores it but never disposes it, so its
    /// lifetime stays with whoever created it.
    /// </summary>
    public ExportCompanyBackupQueryHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Runs its queries strictly one after another, awaiting each before starting the next, because
    /// a single EF Core context does not support concurrent operations. The cancellation token
    /// reaches every query, so a cancelled request ends with an exception partway through instead
    /// of returning a partial backup. Each ToListAsync yields an empty list when the company has no
    /// rows of that kind, so every collection this method fills is non-null. Vouchers are ordered
    /// by VoucherDate; the other lists have no OrderBy and follow whatever order the database
    /// returns.
    /// </summary>
    public async Task<CompanyBackupDto> Handle(ExportCompanyBackupQuery request, CancellationToken cancellationToken)
    {
        // AsNoTracking keeps the loaded entity out of the change tracker, since the export only
        // reads. FirstOrDefaultAsync gives null for an unknown id, and the ?? turns that into
        // NotFoundException before any other query runs.
        var company = await _db.Companies.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Company), request.CompanyId);

        // ExportedAtUtc is stamped here, before the table reads below, so it marks the start of
        // the export rather than its end. The company, account groups, ledgers, units, stock
        // groups, categories, items, voucher types and vouchers keep their original Id values
        // because the lists refer to each other by id. Ledgers point at groups, and stock items at
        // units, groups and categories. Vouchers point at voucher types and party ledgers. Voucher
        // lines, price list items and bill-of-materials components point at ledgers and stock
        // items. Fields such as StandardCostsJson and SlabsJson are copied as stored, with no
        // parsing.
        var backup = new CompanyBackupDto
        {
            ExportVersion = "2.1",
            ExportedAtUtc = DateTime.UtcNow,
            ApplicationName = "ConnectERP",
            Company = new CompanyBackupHeader
            {
                Id = company.Id,
                Name = company.Name,
                MailingName = company.MailingName,
                Address = company.Address,
                State = company.State,
                Country = company.Country,
                PinCode = company.PinCode,
                PhoneNumber = company.PhoneNumber,
                Email = company.Email,
                Gstin = company.Gstin,
                Pan = company.Pan,
                Tan = company.Tan,
                Cin = company.Cin,
                BaseCurrencySymbol = company.BaseCurrencySymbol,
                BaseCurrencyCode = company.BaseCurrencyCode,
                BooksBeginningFrom = company.BooksBeginningFrom,
                CurrentFinancialYearFrom = company.CurrentFinancialYearFrom,
                IsGstEnabled = company.IsGstEnabled,
                IsTdsEnabled = company.IsTdsEnabled,
                IsTcsEnabled = company.IsTcsEnabled,
                IsPayrollEnabled = company.IsPayrollEnabled,
                IsCostCentresEnabled = company.IsCostCentresEnabled,
                IsBatchTrackingEnabled = company.IsBatchTrackingEnabled,
                IsMultiCurrencyEnabled = company.IsMultiCurrencyEnabled
            }
        };

        // Account Groups
        backup.AccountGroups = await _db.AccountGroups.AsNoTracking()
            .Where(g => g.CompanyId == company.Id)
            .Select(g => new BackupAccountGroup
            {
                Id = g.Id,
                Name = g.Name,
                ParentGroupId = g.ParentGroupId,
                Nature = g.Nature,
                NormalBalance = g.NormalBalance,
                IsSystemDefined = g.IsSystemDefined,
                AffectsGrossProfit = g.AffectsGrossProfit
            })
            .ToListAsync(cancellationToken);

        // Ledgers
        backup.Ledgers = await _db.Ledgers.AsNoTracking()
            .Where(l => l.CompanyId == company.Id)
            .Select(l => new BackupLedger
            {
                Id = l.Id,
                Name = l.Name,
                AccountGroupId = l.AccountGroupId,
                OpeningBalance = l.OpeningBalance,
                OpeningBalanceType = l.OpeningBalanceType,
                IsBillWiseTrackingEnabled = l.IsBillWiseTrackingEnabled,
                IsCostCentresApplicable = l.IsCostCentresApplicable,
                Address = l.Address,
                State = l.State,
                PinCode = l.PinCode,
                Gstin = l.Gstin,
                Pan = l.Pan,
                Email = l.Email,
                PhoneNumber = l.PhoneNumber,
                BankName = l.BankName,
                BankAccountNumber = l.BankAccountNumber,
                BankIfsc = l.BankIfsc,
                BankBranch = l.BankBranch,
                IsActive = l.IsActive,
                Alias = l.Alias,
                CreditLimit = l.CreditLimit,
                CreditPeriodDays = l.CreditPeriodDays,
                IsInterestApplicable = l.IsInterestApplicable,
                GstRegistrationType = l.GstRegistrationType,
                GstRatePercent = l.GstRatePercent,
                IsTdsDeductable = l.IsTdsDeductable,
                TdsSection = l.TdsSection,
                TdsRatePercent = l.TdsRatePercent,
                IsTcsCollectable = l.IsTcsCollectable,
                TcsSection = l.TcsSection,
                TcsRatePercent = l.TcsRatePercent,
                ContactPerson = l.ContactPerson,
                Country = l.Country,
                Website = l.Website,
                Industry = l.Industry,
                CrmStatus = l.CrmStatus,
                CustomerSubgroup = l.CustomerSubgroup,
                AssignedExecutive = l.AssignedExecutive
            })
            .ToListAsync(cancellationToken);

        // Units
        backup.Units = await _db.Units.AsNoTracking()
            .Where(u => u.CompanyId == company.Id)
            .Select(u => new BackupUnit
            {
                Id = u.Id,
                Symbol = u.Symbol,
                Name = u.Name,
                DecimalPlaces = u.DecimalPlaces
            })
            .ToListAsync(cancellationToken);

        // Stock Item Groups
        backup.StockItemGroups = await _db.StockItemGroups.AsNoTracking()
            .Where(g => g.CompanyId == company.Id)
            .Select(g => new BackupStockItemGroup
            {
                Id = g.Id,
                Name = g.Name,
                ParentGroupId = g.ParentGroupId
            })
            .ToListAsync(cancellationToken);

        // Stock Categories
        backup.StockCategories = await _db.StockCategories.AsNoTracking()
            .Where(c => c.CompanyId == company.Id)
            .Select(c => new BackupStockCategory
            {
                Id = c.Id,
                Name = c.Name,
                Code = c.Code,
                ParentCategoryId = c.ParentCategoryId,
                ProductType = c.ProductType
            })
            .ToListAsync(cancellationToken);

        // Stock Items
        backup.StockItems = await _db.StockItems.AsNoTracking()
            .Where(s => s.CompanyId == company.Id)
            .Select(s => new BackupStockItem
            {
                Id = s.Id,
                Name = s.Name,
                UnitId = s.UnitId,
                Aliases = s.Aliases,
                PartNumber = s.PartNumber,
                Barcode = s.Barcode,
                HsnCode = s.HsnCode,
                GstRatePercent = s.GstRatePercent,
                ItemGroupId = s.ItemGroupId,
                SalesRate = s.SalesRate,
                PurchaseRate = s.PurchaseRate,
                OpeningStockQty = s.OpeningStockQty,
                OpeningStockRate = s.OpeningStockRate,
                IsActive = s.IsActive,
                Mrp = s.Mrp,
                ReorderLevel = s.ReorderLevel,
                Description = s.Description,
                Category = s.Category,
                StockCategoryId = s.StockCategoryId,
                ProductType = s.ProductType,
                AlternateUnitId = s.AlternateUnitId,
                AlternateUnitConversionFactor = s.AlternateUnitConversionFactor,
                CostingMethod = s.CostingMethod,
                StandardCostsJson = s.StandardCostsJson,
                IsFavorite = s.IsFavorite
            })
            .ToListAsync(cancellationToken);

        // Voucher Types
        backup.VoucherTypes = await _db.VoucherTypes.AsNoTracking()
            .Where(vt => vt.CompanyId == company.Id)
            .Select(vt => new BackupVoucherType
            {
                Id = vt.Id,
                Name = vt.Name,
                Category = vt.Category,
                NumberingMethod = vt.NumberingMethod,
                Prefix = vt.Prefix,
                Suffix = vt.Suffix,
                StartingNumber = vt.StartingNumber,
                CurrentNumber = vt.CurrentNumber,
                NumberWidth = vt.NumberWidth,
                FillWithZero = vt.FillWithZero,
                IsSystemDefined = vt.IsSystemDefined,
                IsDefault = vt.IsDefault,
                ResetNumberingEachFinancialYear = vt.ResetNumberingEachFinancialYear,
                IsActive = vt.IsActive,
                IsApprovalRequired = vt.IsApprovalRequired,
                IsNarrationMandatory = vt.IsNarrationMandatory,
                Abbreviation = vt.Abbreviation,
                PrintTitle = vt.PrintTitle,
                Declaration = vt.Declaration,
                Jurisdiction = vt.Jurisdiction,
            })
            .ToListAsync(cancellationToken);

        // Vouchers (with lines + bill allocations)
        backup.Vouchers = await _db.Vouchers.AsNoTracking()
            .Include(v => v.Lines).ThenInclude(l => l.BillAllocations)
            .Include(v => v.ItemLines)
            .Where(v => v.CompanyId == company.Id)
            .OrderBy(v => v.VoucherDate)
            .Select(v => new BackupVoucher
            {
                Id = v.Id,
                VoucherTypeId = v.VoucherTypeId,
                VoucherNumber = v.VoucherNumber,
                VoucherDate = v.VoucherDate,
                Narration = v.Narration,
                ReferenceNumber = v.ReferenceNumber,
                Status = v.Status,
                Irn = v.Irn,
                PartyLedgerId = v.PartyLedgerId,
                BuyerName = v.BuyerName,
                BuyerAddress = v.BuyerAddress,
                BuyerState = v.BuyerState,
                BuyerGstin = v.BuyerGstin,
                BuyerPincode = v.BuyerPincode,
                BuyerPhoneNumber = v.BuyerPhoneNumber,
                ShipToSameAsBuyer = v.ShipToSameAsBuyer,
                ConsigneeName = v.ConsigneeName,
                ConsigneeAddress = v.ConsigneeAddress,
                ConsigneeState = v.ConsigneeState,
                ConsigneeGstin = v.ConsigneeGstin,
                ConsigneePincode = v.ConsigneePincode,
                ConsigneePhoneNumber = v.ConsigneePhoneNumber,
                IrnAckNo = v.IrnAckNo,
                IrnAckDate = v.IrnAckDate,
                IrnQrCode = v.IrnQrCode,
                CashierName = v.CashierName,
                ApplicableDate = v.ApplicableDate,
                DispatchFromAddress = v.DispatchFromAddress,
                DispatchFromPincode = v.DispatchFromPincode,
                DispatchFromState = v.DispatchFromState,
                TransportMode = v.TransportMode,
                VehicleNumber = v.VehicleNumber,
                VehicleType = v.VehicleType,
                TransporterId = v.TransporterId,
                TransporterName = v.TransporterName,
                TransportDocNo = v.TransportDocNo,
                TransportDocDate = v.TransportDocDate,
                DistanceKm = v.DistanceKm,
                Lines = v.Lines.Select(l => new BackupVoucherLine
                {
                    LedgerId = l.LedgerId,
                    Side = l.Side,
                    Amount = l.Amount,
                    Narration = l.Narration,
                    BillAllocations = l.BillAllocations.Select(ba => new BackupBillAllocation
                    {
                        RefType = ba.RefType,
                        BillReference = ba.BillReference,
                        Amount = ba.Amount,
                        DueDate = ba.DueDate
                    }).ToList()
                }).ToList(),
                ItemLines = v.ItemLines.Select(il => new BackupVoucherItemLine
                {
                    StockItemId = il.StockItemId,
                    Quantity = il.Quantity,
                    Rate = il.Rate,
                    Amount = il.Amount,
                    Narration = il.Narration,
                    IsInward = il.IsInward
                }).ToList()
            })
            .ToListAsync(cancellationToken);

        // Runs as a separate query over the same vouchers after they are exported, because the
        // voucher projection above does not copy creation or modification stamps. This query reads
        // only those two columns.
        backup.LastTransactionAtUtc = await LastTransactionAtUtcAsync(_db, company.Id, cancellationToken);

        // Price Lists
        backup.PriceLists = await _db.PriceLists.AsNoTracking()
            .Include(pl => pl.Items)
            .Where(pl => pl.CompanyId == company.Id)
            .Select(pl => new BackupPriceList
            {
                Name = pl.Name,
                SlabsJson = pl.SlabsJson,
                StartDate = pl.StartDate,
                EndDate = pl.EndDate,
                Items = pl.Items.Select(pli => new BackupPriceListItem
                {
                    StockItemId = pli.StockItemId,
                    SlabName = pli.SlabName,
                    Rate = pli.Rate
                }).ToList()
            })
            .ToListAsync(cancellationToken);

        // Bill of Materials
        backup.BillOfMaterials = await _db.BillOfMaterials.AsNoTracking()
            .Include(b => b.Components)
            .Where(b => b.CompanyId == company.Id)
            .Select(b => new BackupBillOfMaterial
            {
                StockItemId = b.StockItemId,
                Name = b.Name,
                OutputQuantity = b.OutputQuantity,
                Components = b.Components.Select(c => new BackupBomComponent
                {
                    ComponentStockItemId = c.ComponentStockItemId,
                    Quantity = c.Quantity,
                    Notes = c.Notes
                }).ToList()
            })
            .ToListAsync(cancellationToken);

        // The DTO is a fresh object handed to the caller. Its nested voucher lines, bill
        // allocations, item lines, price list items and components are already materialized lists,
        // not deferred queries, so reading them later does not touch the context.
        return backup;
    }

    /// <summary>
    /// Latest voucher activity of a company: for each voucher the later of its creation and
    /// last-modification stamps, the newest of these overall, or null when there are no vouchers.
    /// </summary>
    public static async Task<DateTime?> LastTransactionAtUtcAsync(
        IApplicationDbContext db, Guid companyId, CancellationToken ct)
    {
        // Static, with the context passed in, so it runs without a handler instance. Both stamps
        // are loaded for every voucher of the company and compared in memory, so this list is as
        // long as the company's voucher count.
        var voucherActivity = await db.Vouchers.AsNoTracking()
            .Where(v => v.CompanyId == companyId)
            .Select(v => new { v.CreatedAtUtc, v.LastModifiedAtUtc })
            .ToListAsync(ct);
        // Needed because Max over an empty sequence of a non-nullable value throws
        // InvalidOperationException. Returning null here lets the caller tell a company with no
        // vouchers apart from one with recorded activity.
        if (voucherActivity.Count == 0) return null;

        // For each voucher, the modification stamp wins only when it exists and is strictly later
        // than creation; otherwise creation is used, including when a modification stamp is
        // earlier. Example: voucher A created at 09:00 and never modified gives 09:00, and voucher
        // B created at 08:00 and modified at 10:30 gives 10:30, so the result is 10:30.
        // UtcDateTime turns the winning offset value into a DateTime in UTC with Kind set to Utc.
        return voucherActivity.Max(s => s.LastModifiedAtUtc is { } modified && modified > s.CreatedAtUtc ? modified : s.CreatedAtUtc).UtcDateTime;
    }
}
