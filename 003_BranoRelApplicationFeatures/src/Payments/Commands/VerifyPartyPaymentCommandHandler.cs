/*
 * Confirms a party's online payment for a gateway order and records it in the books. Handle
 * resolves the caller's party ledger, loads the gateway order scoped to that ledger, and returns
 * early if the order is already paid. Otherwise it checks the signature against the order's
 * company: on a mismatch, the order and any linked order payment are saved as failed. On a match,
 * commands sent through the sender ensure the gateway ledger and post a receipt voucher. The order
 * is then marked paid, and the order payment received, in one final save on the shared DbContext,
 * whose change tracker the catch resets before that save.
 */
using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Application.Features.Payments.Dtos;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Application.Features.Vouchers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BranoRel.Application.Features.Payments.Commands;

/// <summary>
/// Verifies a Razorpay payment signature and marks the gateway order as paid.
/// Users are scoped to their linked party ledger.
/// </summary>
public class VerifyPartyPaymentCommandHandler : IRequestHandler<VerifyPartyPaymentCommand, PartyPaymentVerifyResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IRazorpayClient _razorpayClient;
    /// <summary>
    /// Dispatches the gateway-ledger and voucher-creation commands, so those run through their own
    /// handlers rather than here.
    /// </summary>
    private readonly ISender _sender;
    private readonly ILogger<VerifyPartyPaymentCommandHandler> _logger;

    public VerifyPartyPaymentCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        IRazorpayClient razorpayClient,
        ISender sender,
        ILogger<VerifyPartyPaymentCommandHandler> logger)
    {
        _db = db;
        _currentUser = currentUser;
        _razorpayClient = razorpayClient;
        _sender = sender;
        _logger = logger;
    }

    public async Task<PartyPaymentVerifyResultDto> Handle(VerifyPartyPaymentCommand request, CancellationToken cancellationToken)
    {
        // A request with no user id is refused before any database work.
        var userId = _currentUser.UserId ?? throw new UnauthorizedAccessException("Authentication required.");

        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
                   ?? throw new NotFoundException("ApplicationUser", userId);

        // The party ledger found here filters every later lookup, so a user with no link cannot
        // reach any order.
        if (user.PartyLedgerId is null)
        {
            throw new UnauthorizedAccessException("User is not linked to a party ledger account.");
        }

        var ledgerId = user.PartyLedgerId.Value;

        // Matching on both the gateway order id and the ledger means another party's order id
        // gives NotFound, the same as an unknown id.
        var pgOrder = await _db.PaymentGatewayOrders.FirstOrDefaultAsync(o =>
            o.GatewayOrderId == request.RazorpayOrderId && o.LedgerId == ledgerId, cancellationToken)
            ?? throw new NotFoundException(nameof(PaymentGatewayOrder), request.RazorpayOrderId);

        // Already settled — make verification idempotent and simply report success.
        if (pgOrder.Status == PaymentGatewayOrderStatus.Paid)
        {
            // The receipt number stays null when no receipt voucher was recorded or the voucher
            // row is not found, so a repeat call can return success with null receipt fields.
            string? receiptNumber = pgOrder.ReceiptVoucherId is null
                ? null
                : await _db.Vouchers
                    .Where(v => v.Id == pgOrder.ReceiptVoucherId.Value)
                    .Select(v => v.VoucherNumber)
                    .FirstOrDefaultAsync(cancellationToken);

            return new PartyPaymentVerifyResultDto(true, pgOrder.ReceiptVoucherId, receiptNumber);
        }

        var company = await _db.Companies.FirstOrDefaultAsync(c => c.Id == pgOrder.CompanyId, cancellationToken)
                      ?? throw new NotFoundException(nameof(Company), pgOrder.CompanyId);

        // Optional: when no order payment matches, every later use goes through a null check and
        // only the gateway order is updated.
        var orderPayment = await _db.OrderPayments.FirstOrDefaultAsync(p =>
            p.GatewayOrderId == request.RazorpayOrderId && p.LedgerId == ledgerId && p.CompanyId == pgOrder.CompanyId,
            cancellationToken);

        // Used only to word the voucher narration.
        string? salesOrderReference = orderPayment is null
            ? null
            : await _db.Vouchers.AsNoTracking()
                .Where(v => v.Id == orderPayment.SalesOrderVoucherId)
                .Select(v => v.VoucherNumber)
                .FirstOrDefaultAsync(cancellationToken);

        // A bad signature is saved as a failure and returned as false rather than thrown, so the
        // caller gets a result with no ids.
        if (!_razorpayClient.VerifyPaymentSignature(company, request.RazorpayOrderId, request.RazorpayPaymentId, request.RazorpaySignature))
        {
            pgOrder.MarkFailed();
            orderPayment?.MarkFailed();
            await _db.SaveChangesAsync(cancellationToken);

            return new PartyPaymentVerifyResultDto(false, null, null);
        }

        Guid? receiptVoucherId = null;
        string? receiptVoucherNumber = null;
        Guid? gatewayLedgerId = null;
        // Everything from here to the catch is best effort: any failure but a cancelled request
        // leaves both ids null and the order is still marked paid below, so a verified payment is
        // never reported as failed because of bookkeeping.
        try
        {
            // Books the money against the company's online payments gateway ledger.
            var gatewayLedger = await _sender.Send(
                new EnsureOnlinePaymentsGatewayLedgerCommand(pgOrder.CompanyId), cancellationToken);
            // Set before the voucher is posted, so if a later step in the try throws, this id is
            // still passed to MarkReceived while the receipt ids stay null.
            gatewayLedgerId = gatewayLedger.Id;

            // Picks the company's default receipt type first (true sorts before false when
            // descending), then the oldest. With two receipt types, a newer default beats an older
            // non-default; with no default, the earliest created wins.
            var receiptVoucherType = await _db.VoucherTypes.AsNoTracking()
                    .Where(vt => vt.CompanyId == pgOrder.CompanyId && vt.Category == VoucherCategory.Receipt)
                    .OrderByDescending(vt => vt.IsDefault)
                    .ThenBy(vt => vt.CreatedAtUtc)
                    .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException(nameof(VoucherType), nameof(VoucherCategory.Receipt));

            var narration = salesOrderReference is null
                ? $"Online payment received via Razorpay (Payment ID {request.RazorpayPaymentId})"
                : $"Online payment received via Razorpay against order {salesOrderReference} (Payment ID {request.RazorpayPaymentId})";

            // Debit and credit carry the same order amount, so the voucher balances: the gateway
            // ledger takes the money in and the party's ledger is credited.
            var lines = new List<VoucherLineInput>
            {
                new(gatewayLedger.Id, BalanceType.Debit, pgOrder.Amount, Narration: narration),
                new(pgOrder.LedgerId, BalanceType.Credit, pgOrder.Amount, Narration: narration)
            };

            // Reusing the order payment's id as the idempotency key gives a repeat attempt for the
            // same order payment the same key; without an order payment, each call gets a fresh
            // Guid.
            var voucher = await _sender.Send(new CreateVoucherCommand(
                                 CompanyId: pgOrder.CompanyId,
                                 VoucherTypeId: receiptVoucherType.Id,
                                 VoucherDate: BusinessClock.Today,
                                 Narration: narration,
                                 ReferenceNumber: request.RazorpayPaymentId,
                                 ManualVoucherNumber: null,
                                 IdempotencyKey: orderPayment?.Id ?? Guid.NewGuid(),
                                 Lines: lines,
                                 AutoAllocateBills: true),
                             cancellationToken);

            receiptVoucherId = voucher.Id;
            receiptVoucherNumber = voucher.VoucherNumber;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A voucher-side failure must not strand a real captured payment — the
            // order is still marked paid and can be accounted-for manually, from this warning.
            _logger.LogWarning(ex, "Razorpay payment {PaymentId} on order {OrderId} is marked paid, but its receipt voucher could not be posted - enter the receipt by hand",
                request.RazorpayPaymentId, request.RazorpayOrderId);
            // The receipt's unsaved rows are let go, so they cannot fail the order's own save below.
            _db.ChangeTracker.Clear();
            // Clear also detached these two entities, so they are attached again so that the
            // status changes made below are saved.
            _db.PaymentGatewayOrders.Attach(pgOrder);
            if (orderPayment is not null) _db.OrderPayments.Attach(orderPayment);
        }

        // The receipt voucher id is null here whenever posting failed.
        pgOrder.MarkPaid(request.RazorpayPaymentId, receiptVoucherId);
        // The receipt time is taken from the server clock in UTC, not from the gateway.
        orderPayment?.MarkReceived(request.RazorpayPaymentId, receiptVoucherId, gatewayLedgerId, DateTimeOffset.UtcNow);
        await _db.SaveChangesAsync(cancellationToken);

        // Success is reported for every verified signature, even when no receipt voucher was
        // created.
        return new PartyPaymentVerifyResultDto(true, receiptVoucherId, receiptVoucherNumber);
    }
}
