/*
 * Records an incoming market order as a sales-order voucher for a company, once per order number.
 * Handle checks the order number, takes a per-order application lock, checks the company, and
 * returns the earlier voucher if one with the same reference already exists under a sales-order
 * voucher type. Otherwise it finds or creates the debtor group, customer ledger, sales group and
 * ledger, voucher type, default unit and stock items, saving each new record at once. Under a
 * second, company-wide lock it picks the next SO-MKT number, adds debit and credit lines plus item
 * lines, and saves the voucher.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.MarketSync.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using MediatR;

namespace BranoRel.Application.Features.MarketSync.Commands;


public class IngestMarketSalesOrderCommandHandler : IRequestHandler<IngestMarketSalesOrderCommand, MarketSalesOrderIngestResultDto>
{
    private readonly IApplicationDbContext _db;

    public IngestMarketSalesOrderCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Each outcome shown here comes back in the result DTO: a success flag, voucher id, voucher
    /// number, order number, message and a status text such as Failed, Busy or Recorded.
    /// </summary>
    public async Task<MarketSalesOrderIngestResultDto> Handle(IngestMarketSalesOrderCommand request, CancellationToken cancellationToken)
    {
        // A null Order or a blank order number fails here, before any lock or query; the
        // null-conditional keeps a null Order from throwing.
        if (string.IsNullOrWhiteSpace(request.Order?.OrderNumber))
        {
            return new MarketSalesOrderIngestResultDto(false, null, string.Empty, request.Order?.OrderNumber ?? string.Empty, "OrderNumber is required.", "Failed");
        }

        // Serialise concurrent bookings of the same order number: two simultaneous
        // requests could otherwise both pass the duplicate check and insert two
        // vouchers for one order.
        await using var orderLock = await Common.Locking.SqlAppLock.TryAcquireAsync(
            _db.Database,
            $"MarketOrder:{request.CompanyId:N}:{request.Order.OrderNumber.Trim().ToUpperInvariant()}",
            30000,
            cancellationToken);
        // A null result means the lock was not obtained; the caller gets status Busy and nothing
        // has been written yet.
        if (orderLock is null)
        {
            return new MarketSalesOrderIngestResultDto(
                false, null, string.Empty, request.Order.OrderNumber,
                "The same order is being recorded by another request; try again in a moment.", "Busy");
        }

        // 1. Validate Company
        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken);
        if (company == null)
        {
            return new MarketSalesOrderIngestResultDto(false, null, string.Empty, request.Order.OrderNumber, "Company not found", "Failed");
        }

        // The trimmed number is what is stored as the voucher reference and compared in the
        // duplicate check, so " SO1 " and "SO1" count as the same order.
        var orderNumber = request.Order.OrderNumber.Trim();

        // Idempotency guard.
        var salesOrderTypeIds = await _db.VoucherTypes.AsNoTracking()
            .Where(vt => vt.CompanyId == request.CompanyId && vt.Category == VoucherCategory.SalesOrder)
            .Select(vt => vt.Id)
            .ToListAsync(cancellationToken);

        // With no sales-order voucher type yet, no voucher of that kind can exist, so the query is
        // skipped.
        var existingVoucher = salesOrderTypeIds.Count == 0
            ? null
            : await _db.Vouchers.AsNoTracking()
                .FirstOrDefaultAsync(v => v.CompanyId == request.CompanyId
                                          && salesOrderTypeIds.Contains(v.VoucherTypeId)
                                          && v.ReferenceNumber == orderNumber, cancellationToken);

        // A repeat delivery reports success with the earlier voucher's id, number and current
        // status, so retries do not create a second voucher.
        if (existingVoucher is not null)
        {
            return new MarketSalesOrderIngestResultDto(
                true,
                existingVoucher.Id,
                existingVoucher.VoucherNumber,
                request.Order.OrderNumber,
                "Sales Order was already ingested previously.",
                existingVoucher.Status.ToString()
            );
        }

        // 2. Ensure Default Accounting Groups and Ledgers exist
        var sundryDebtorsGroup = await _db.AccountGroups.FirstOrDefaultAsync(
            g => g.CompanyId == request.CompanyId && (g.Name == "Sundry Debtors" || g.Name == "Debtors" || g.Name == "Customers"),
            cancellationToken);
        // The new group is saved at once, so it stays even if a later step returns early.
        if (sundryDebtorsGroup == null)
        {
            sundryDebtorsGroup = new AccountGroup(request.CompanyId, "Sundry Debtors", GroupNature.Assets, BalanceType.Debit);
            _db.AccountGroups.Add(sundryDebtorsGroup);
            await _db.SaveChangesAsync(cancellationToken);
        }

        var customerName = request.Order.CustomerName?.Trim();
        // Every order without a customer name falls back to the same fixed name, so the name
        // lookup below puts all such orders on one ledger.
        if (string.IsNullOrWhiteSpace(customerName))
        {
            customerName = "Market Customer";
        }

        Ledger? customerLedger = null;

        // Prefer the explicit link chosen by the user in MarketConnect.
        if (request.Order.CustomerLedgerId is { } linkedCustomerId && linkedCustomerId != Guid.Empty)
        {
            customerLedger = await _db.Ledgers.FirstOrDefaultAsync(
                l => l.CompanyId == request.CompanyId && l.Id == linkedCustomerId,
                cancellationToken);

            if (customerLedger == null)
            {
                return new MarketSalesOrderIngestResultDto(
                    false, null, string.Empty, orderNumber,
                    $"Customer {linkedCustomerId} was not found in ElraTro. Refresh the customer list in the market app.",
                    "Failed");
            }

            customerName = customerLedger.Name;
        }

        // Without a linked ledger the lookup tries the exact name first, then the trimmed,
        // upper-cased GSTIN; a GSTIN match also adopts the ledger's stored name for the voucher.
        customerLedger ??= await _db.Ledgers.FirstOrDefaultAsync(l => l.CompanyId == request.CompanyId && l.Name == customerName, cancellationToken);
        if (customerLedger == null && !string.IsNullOrWhiteSpace(request.Order.CustomerGstin))
        {
            var gstin = request.Order.CustomerGstin.Trim().ToUpperInvariant();
            customerLedger = await _db.Ledgers.FirstOrDefaultAsync(l => l.CompanyId == request.CompanyId && l.Gstin == gstin, cancellationToken);
            if (customerLedger != null)
            {
                customerName = customerLedger.Name;
            }
        }

        // A new customer gets a zero opening balance under the debtor group; its registration type
        // is Regular when a GSTIN was sent and Unregistered otherwise.
        if (customerLedger == null)
        {
            customerLedger = new Ledger(request.CompanyId, customerName, sundryDebtorsGroup.Id, 0m, BalanceType.Debit);
            customerLedger.SetPartyDetails(
                request.Order.BillingAddress,
                null, null,
                request.Order.CustomerGstin,
                !string.IsNullOrWhiteSpace(request.Order.CustomerGstin) ? GstRegistrationType.Regular : GstRegistrationType.Unregistered,
                null,
                request.Order.CustomerEmail,
                request.Order.CustomerPhone);
            _db.Ledgers.Add(customerLedger);
            await _db.SaveChangesAsync(cancellationToken);
        }

        // 3. Ensure Default Accounting Groups and Sales Ledgers exist
        var salesGroup = await _db.AccountGroups.FirstOrDefaultAsync(
            g => g.CompanyId == request.CompanyId && (g.Name == "Sales Accounts" || g.Name == "Sales Account" || g.Name == "Revenue"),
            cancellationToken);
        if (salesGroup == null)
        {
            salesGroup = new AccountGroup(request.CompanyId, "Sales Accounts", GroupNature.Income, BalanceType.Credit);
            _db.AccountGroups.Add(salesGroup);
            await _db.SaveChangesAsync(cancellationToken);
        }

        // Any ledger under the sales group is taken, whatever its name.
        var salesLedger = await _db.Ledgers.FirstOrDefaultAsync(l => l.CompanyId == request.CompanyId && l.AccountGroupId == salesGroup.Id, cancellationToken);
        if (salesLedger == null)
        {
            salesLedger = new Ledger(request.CompanyId, "Sales Account", salesGroup.Id, 0m, BalanceType.Credit);
            _db.Ledgers.Add(salesLedger);
            await _db.SaveChangesAsync(cancellationToken);
        }

        // 4. Ensure Sales Order Voucher Type exists
        var salesOrderVoucherType = await _db.VoucherTypes.FirstOrDefaultAsync(
            vt => vt.CompanyId == request.CompanyId && (vt.Category == VoucherCategory.SalesOrder || vt.Name == "Sales Order"),
            cancellationToken);

        // This lookup accepts either the SalesOrder category or the name "Sales Order", while the
        // duplicate check above looks only at the category.
        if (salesOrderVoucherType == null)
        {
            salesOrderVoucherType = new VoucherType(request.CompanyId, "Sales Order", VoucherCategory.SalesOrder, false, false);
            _db.VoucherTypes.Add(salesOrderVoucherType);
            await _db.SaveChangesAsync(cancellationToken);
        }

        // An unset order date is replaced with the current business date.
        var orderDate = request.Order.OrderDate != default ? request.Order.OrderDate : Common.BusinessClock.Today;

        // Example: grand total 0, subtotal 1000, tax 180, discount 80 gives 1100. If the result is
        // still zero or less, item totals are summed, each item using quantity times price when
        // its own total is not positive; with no item list the amount becomes 1.
        var totalAmount = request.Order.GrandTotal > 0 ? request.Order.GrandTotal : (request.Order.SubTotal + request.Order.TaxTotal - request.Order.DiscountTotal);
        if (totalAmount <= 0)
        {
            totalAmount = request.Order.Items?.Sum(i => i.TotalAmount > 0 ? i.TotalAmount : (i.Quantity * i.UnitPrice)) ?? 1m;
        }

        // Numbering continues the "SO-MKT-" sequence. Different orders of one company share the
        // sequence, so numbering and the voucher save run under a company-wide lock.
        await using var numberLock = await Common.Locking.SqlAppLock.TryAcquireAsync(
            _db.Database,
            $"MarketOrderSeq:{request.CompanyId:N}",
            30000,
            cancellationToken);
        // Returning Busy here leaves any groups, ledgers and voucher type created above in place;
        // only the voucher is not written.
        if (numberLock is null)
        {
            return new MarketSalesOrderIngestResultDto(
                false, null, string.Empty, request.Order.OrderNumber,
                "Another order for this company is being recorded; try again in a moment.", "Busy");
        }

        // The part after the seven-character prefix is parsed, and a suffix that does not parse
        // counts as 0. Rows hidden by global query filters are included, so their numbers are not
        // reused. Example: SO-MKT-0009 and SO-MKT-0012 give 12, so the next is SO-MKT-0013; D4
        // pads to four digits but does not cap, so 9999 is followed by SO-MKT-10000.
        var maxSeqIndex = (await _db.Vouchers.IgnoreQueryFilters()
                .Where(v => v.CompanyId == request.CompanyId
                            && v.VoucherNumber.StartsWith("SO-MKT-"))
                .Select(v => v.VoucherNumber)
                .ToListAsync(cancellationToken))
            .Select(n => int.TryParse(n.AsSpan(7), out var x) ? x : 0)
            .DefaultIfEmpty(0).Max();
        var voucherNumber = $"SO-MKT-{(maxSeqIndex + 1):D4}";

        // Without a narration, one is built from the order number plus the salesman name when one
        // is given.
        var voucher = new Voucher(
            request.CompanyId,
            salesOrderVoucherType.Id,
            voucherNumber,
            orderDate,
            Guid.NewGuid(),
            !string.IsNullOrWhiteSpace(request.Order.Narration) ? request.Order.Narration : "MarketConnect Order #" + request.Order.OrderNumber + (string.IsNullOrWhiteSpace(request.Order.SalesmanName) ? "" : " (Salesman: " + request.Order.SalesmanName + ")"),
            orderNumber
        );

        voucher.SetPartyLedger(customerLedger.Id);
        // The fifth argument is true exactly when no shipping address was sent; the phone number
        // fills both the phone and the mobile slots.
        voucher.SetPartyDetails(
            customerName,
            request.Order.BillingAddress,
            null, // City
            request.Order.CustomerGstin,
            string.IsNullOrWhiteSpace(request.Order.ShippingAddress),
            customerName, // Consignee Name
            request.Order.ShippingAddress,
            null,
            request.Order.CustomerGstin,
            null,
            request.Order.CustomerPhone,
            null, // Email
            request.Order.CustomerPhone // Mobile
        );

        // Both ledger lines carry the same order total, so the entry balances whatever the item
        // lines below add up to.
        voucher.AddLine(customerLedger.Id, BalanceType.Debit, totalAmount, "MarketConnect Order Booking");
        voucher.AddLine(salesLedger.Id, BalanceType.Credit, totalAmount, "MarketConnect Sales Order");

        // Find or create a default generic Unit of Measure for auto-created stock items
        var defaultUnit = await _db.Units.FirstOrDefaultAsync(u => u.CompanyId == request.CompanyId, cancellationToken);
        if (defaultUnit == null)
        {
            defaultUnit = new UnitOfMeasure(request.CompanyId, "Pcs", "Pieces", 0);
            _db.Units.Add(defaultUnit);
            await _db.SaveChangesAsync(cancellationToken);
        }

        // 5. Insert Item Lines
        if (request.Order.Items != null && request.Order.Items.Count > 0)
        {
            // Names are trimmed and defaulted the same way as in the loop, so one query fetches
            // every stored item that could match by name or part number.
            var requestedNames = request.Order.Items.Select(item => item.ItemName?.Trim() ?? "Standard Item").Distinct().ToList();
            var requestedCodes = request.Order.Items
                .Where(item => !string.IsNullOrWhiteSpace(item.ItemCode))
                .Select(item => item.ItemCode!)
                .Distinct()
                .ToList();

            var candidateStockItems = requestedNames.Count == 0 && requestedCodes.Count == 0
                ? new List<StockItem>()
                : await _db.StockItems.Where(s => s.CompanyId == request.CompanyId
                    && (requestedNames.Contains(s.Name) || (s.PartNumber != null && requestedCodes.Contains(s.PartNumber))))
                    .ToListAsync(cancellationToken);
            foreach (var item in request.Order.Items)
            {
                var itemName = item.ItemName?.Trim() ?? "Standard Item";
                // A name match or a part-number match is accepted, and the first candidate in list
                // order wins.
                var stockItem = candidateStockItems.FirstOrDefault(s => s.Name == itemName
                    || (!string.IsNullOrWhiteSpace(item.ItemCode) && s.PartNumber == item.ItemCode));

                // A new item takes the unit price as one rate and 70% of it for two others, e.g.
                // 100 gives 70; adding it to the candidates lets a later line with the same name
                // or code reuse it.
                if (stockItem == null)
                {
                    // For order ingestion the stock item is created on the fly to prevent voucher foreign key violations.
                    stockItem = new StockItem(
                        request.CompanyId,
                        itemName,
                        defaultUnit.Id,
                        item.UnitPrice,
                        item.UnitPrice * 0.7m,
                        0m,
                        item.UnitPrice * 0.7m,
                        null,
                        item.GstRate,
                        null,
                        item.ItemCode
                    );
                    _db.StockItems.Add(stockItem);
                    await _db.SaveChangesAsync(cancellationToken);
                    candidateStockItems.Add(stockItem);
                }

                // Example: quantity 0, price 0 and total 0 with a stored sales rate of 50 give
                // quantity 1, rate 50 and line total 50.
                var lineQuantity = item.Quantity > 0 ? item.Quantity : 1m;
                var lineRate = item.UnitPrice > 0 ? item.UnitPrice : stockItem.SalesRate;
                var lineTotal = item.TotalAmount > 0 ? item.TotalAmount : (lineQuantity * lineRate);

                voucher.AddItemLine(
                    stockItem.Id,
                    lineQuantity,
                    lineRate,
                    lineTotal,
                    item.Remarks,
                    false // Sale
                );
            }
        }

        // The voucher and all its lines are saved in one call while the numbering lock is still
        // held, so no other request for this company can take the same number.
        _db.Vouchers.Add(voucher);
        await _db.SaveChangesAsync(cancellationToken);

        return new MarketSalesOrderIngestResultDto(true, voucher.Id, voucherNumber, orderNumber, "Sales Order ingested successfully into ElraTro.", "Recorded");
    }
}
