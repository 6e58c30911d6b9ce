/*
 * Turns a posted Sales Order voucher into a Sales or POS Invoice voucher for the same company,
 * copying its item lines, party, dispatch and delivery details. Handle checks the order, resolves
 * the target type and reserves a voucher number from the numbering service. It then runs
 * BuildInvoiceAsync through the database execution strategy, inside a transaction when the
 * provider is relational. BuildInvoiceAsync adds the invoice, marks the order as converted, queues
 * an optional dealer alert and saves everything with one SaveChangesAsync. If the strategy finally
 * fails, the reserved number is handed back before the error is rethrown.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Notifications.Common;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.Vouchers.Common;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Vouchers.Commands;

public class ProcessSalesOrderCommandHandler : IRequestHandler<ProcessSalesOrderCommand, ProcessSalesOrderResultDto>
{
    private readonly IApplicationDbContext _db;
    /// <summary>
    /// Optional and possibly null; it is passed unchanged to the branch ownership check.
    /// </summary>
    private readonly ICurrentUserService? _currentUser;
    private readonly IVoucherNumberingService _numberingService;
    private readonly ILogger<ProcessSalesOrderCommandHandler> _logger;

    public ProcessSalesOrderCommandHandler(IApplicationDbContext db, IVoucherNumberingService numberingService,
        ILogger<ProcessSalesOrderCommandHandler> logger, ICurrentUserService? currentUser = null)
    {
        _db = db; _currentUser = currentUser; _numberingService = numberingService; _logger = logger;
    }

    public async Task<ProcessSalesOrderResultDto> Handle(ProcessSalesOrderCommand request, CancellationToken cancellationToken)
    {
        // Read-only lookup first, deliberately outside the retry block.
        var order = await _db.Vouchers.Include(v => v.VoucherType).Include(v => v.ItemLines)
            .FirstOrDefaultAsync(v => v.Id == request.SalesOrderVoucherId && v.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(BranoRel.Domain.Entities.Accounting.Voucher), request.SalesOrderVoucherId);
        await BranchVoucherOwnership.EnsureChangeableAsync(_db, _currentUser, order, "convert", cancellationToken);

        // The checks run in a fixed order: wrong category gives a ValidationException, an order
        // already converted gives a ConflictException, and an unposted order gives a
        // ValidationException. A null VoucherType fails the first check.
        if (order.VoucherType?.Category != VoucherCategory.SalesOrder)
            throw new ValidationException("Only a Sales Order voucher can be processed into an invoice.");
        if (order.ConvertedToInvoiceVoucherId is not null)
            throw new ConflictException("This Sales Order has already been processed into an invoice.");
        if (order.Status != VoucherStatus.Posted)
            throw new ValidationException($"Only a confirmed (Posted) Sales Order can be processed - this one is still {order.Status}.");

        // Resolve the target type and its number up front. The number is
        // taken outside the save transaction, so it is released again if
        // the save fails.
        VoucherType targetType;
        if (request.TargetVoucherTypeId is not null)
        {
            targetType = await _db.VoucherTypes.FirstOrDefaultAsync(vt => vt.Id == request.TargetVoucherTypeId.Value && vt.CompanyId == request.CompanyId, cancellationToken)
                ?? throw new NotFoundException(nameof(VoucherType), request.TargetVoucherTypeId.Value);
            // An explicitly requested type must be a Sales or PosInvoice category. Any other
            // category is rejected even when it belongs to the company.
            if (!AllowedTargetCategories.Contains(targetType.Category))
                throw new ValidationException("A Sales Order can only be processed into a Sales or POS Invoice voucher type.");
        }
        else
        {
            // With no requested type, a company Sales type is chosen: IsDefault true sorts first,
            // then the oldest CreatedAtUtc. For example, two non-default types created at 09:00
            // and 10:00 give the 09:00 one. A PosInvoice type is never picked here.
            targetType = await _db.VoucherTypes
                .Where(vt => vt.CompanyId == request.CompanyId && (int)vt.Category == (int)VoucherCategory.Sales)
                .OrderByDescending(vt => vt.IsDefault)
                .ThenBy(vt => vt.CreatedAtUtc)
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("VoucherType", "Sales");
        }

        // This check comes before the number is reserved, so a manual type never consumes a
        // number.
        if (targetType.NumberingMethod == VoucherNumberingMethod.Manual)
            throw new ValidationException("Processing into a manually-numbered voucher type isn't supported yet - please create the Sales invoice directly instead, or pick an automatically-numbered target type.");

        // The number is taken once, outside the strategy, so every retry attempt reuses the same
        // number.
        var voucherNumber = await _numberingService.GetNextVoucherNumberAsync(targetType.Id, cancellationToken);

        Voucher invoice;
        try
        {
            // A non-relational provider gets no transaction. The await using then holds null and
            // disposes nothing.
            var relational = _db.Database.IsRelational();
            invoice = await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                // Used in the cleanup filter below to find the order's own item lines.
                var orderId = order.Id;
                await using var transaction = relational ? await _db.Database.BeginTransactionAsync(cancellationToken) : null;
                try
                {
                    // The commit happens only after BuildInvoiceAsync has saved successfully.
                    var built = await BuildInvoiceAsync(request, order, targetType, voucherNumber, cancellationToken);
                    if (transaction is not null)
                        await transaction.CommitAsync(cancellationToken);
                    return built;
                }
                catch
                {
                    // A failed attempt's tracked state must not leak into the next one.
                    foreach (var entry in _db.ChangeTracker.Entries().Where(e => e.State == EntityState.Added).ToList())
                        entry.State = EntityState.Detached;
                    // Reloading the order and its item lines from the database undoes
                    // MarkConvertedToInvoice in memory. A retry then sees the order as still
                    // unconverted.
                    foreach (var entry in _db.ChangeTracker.Entries()
                                 .Where(e => ReferenceEquals(e.Entity, order) || (e.Entity is VoucherItemLine line && line.VoucherId == orderId))
                                 .ToList())
                        await entry.ReloadAsync(cancellationToken);
                    // Rethrowing lets the execution strategy decide whether to retry or give up.
                    throw;
                }
            });
        }
        catch (Exception)
        {
            // Give the unused number back; a failed release must not hide the original error.
            try
            {
                // CancellationToken.None lets the release run even when the failure came from the
                // caller's token being cancelled.
                await _numberingService.ReleaseVoucherNumberAsync(targetType.Id, voucherNumber, CancellationToken.None);
            }
            catch (Exception)
            {
            }
            // The original exception propagates whether or not the release succeeded.
            throw;
        }

        return new ProcessSalesOrderResultDto(invoice.Id, invoice.VoucherNumber, targetType.Name);
    }

    /// <summary>
    /// Builds the invoice from the order, links the order forward to it and saves both.
    /// </summary>
    private async Task<Voucher> BuildInvoiceAsync(ProcessSalesOrderCommand request,
        Voucher order, VoucherType targetType, string voucherNumber, CancellationToken cancellationToken)
    {
        // --- Build the target voucher: same lines, same header detail. ---
        var invoice = new Voucher(request.CompanyId, targetType.Id, voucherNumber, BusinessClock.Today,
            Guid.NewGuid(), string.IsNullOrWhiteSpace(order.Narration)
                ? "Processed from Sales Order " + order.VoucherNumber
                : order.Narration + " | From Sales Order " + order.VoucherNumber,
            order.VoucherNumber);

        // The invoice above is dated BusinessClock.Today and gets a fresh Guid. Its narration for
        // order SO-12 with narration "Urgent" becomes "Urgent | From Sales Order SO-12"; a blank
        // narration gives "Processed from Sales Order SO-12". Line quantity, rate and amount are
        // copied as stored, not recomputed.
        foreach (var line in order.ItemLines)
            invoice.AddItemLine(line.StockItemId, line.Quantity, line.Rate, line.Amount, line.Narration, line.IsInward);

        invoice.SetPartyLedger(order.PartyLedgerId);
        invoice.SetPartyDetails(order.BuyerName, order.BuyerAddress, order.BuyerState, order.BuyerGstin,
            order.ShipToSameAsBuyer, order.ConsigneeName, order.ConsigneeAddress, order.ConsigneeState, order.ConsigneeGstin,
            order.BuyerPincode, order.BuyerPhoneNumber, order.ConsigneePincode, order.ConsigneePhoneNumber);
        // Dispatch and transport values come from SalesOrderDispatchCarryOver.FromOrder, while
        // delivery details are copied straight from order to invoice.
        var dispatch = SalesOrderDispatchCarryOver.FromOrder(order);
        invoice.SetDispatchAndTransportDetails(dispatch.DispatchFromAddress,
            dispatch.DispatchFromPincode, dispatch.DispatchFromState, dispatch.TransportMode,
            dispatch.VehicleNumber, dispatch.VehicleType, dispatch.TransporterId, dispatch.TransporterName,
            dispatch.TransportDocNo, dispatch.TransportDocDate, dispatch.DistanceKm);
        SalesOrderDispatchCarryOver.CopyDeliveryDetails(order, invoice);

        // Adding the invoice to the context lets the single save below insert it together with the
        // order update and any alert.
        _db.Vouchers.Add(invoice);

        // --- Link the original order forward, freeze it as historical record. ---
        order.MarkConvertedToInvoice(invoice.Id);

        // Best-effort dealer alert: a failure to prepare it doesn't stop the
        // order being processed; it is saved together with the invoice below.
        if (order.PartyLedgerId.HasValue)
        {
            // Runs only when the order has a party ledger. Any exception other than cancellation
            // is logged and swallowed. A cancellation propagates and fails the whole conversion.
            try
            {
                var (alertTitle, alertBody) = OrderNotifications.OrderProcessedForDealer(order.VoucherNumber, invoice.VoucherNumber);
                await OrderNotifications.AddDealerAlertAsync(_db, request.CompanyId, order.PartyLedgerId.Value, order.Id, alertTitle, alertBody, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Order-processed alert could not be prepared for order {OrderId} (order still processed)", order.Id);
            }
        }

        // One save writes the invoice, the order's forward link and the alert. If it throws,
        // Handle's cleanup and number release run.
        await _db.SaveChangesAsync(cancellationToken);

        return invoice;
    }

    /// <summary>
    /// Categories accepted for an explicitly requested target type. The automatic fallback
    /// considers Sales only.
    /// </summary>
    private static readonly HashSet<VoucherCategory> AllowedTargetCategories = new()
    {
        VoucherCategory.Sales,
        VoucherCategory.PosInvoice
    };
}
