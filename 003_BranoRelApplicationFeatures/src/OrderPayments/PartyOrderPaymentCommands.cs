using System;
using System.Threading;
using System.Threading.Tasks;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Payments.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.OrderPayments;

/// <summary>
/// The dealer caller's own records, resolved from the token.
///
/// An Ecommerce login is a user account, linked to its own party ledger; this answers "which party is
/// calling?" and 401s a caller that isn't authenticated or isn't linked.
/// </summary>
internal static class PartyCaller
{
    public static async Task<Ledger> ResolveLedgerAsync(
        IApplicationDbContext db, ICurrentUserService currentUser, CancellationToken ct)
    {
        // A missing user id means an unauthenticated caller and gives a 401 before any lookup.
        var userId = currentUser.UserId ?? throw new UnauthorizedAccessException("Authentication required.");

        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, ct)
            ?? throw new NotFoundException(nameof(BranoRel.Domain.Entities.Identity.ApplicationUser), userId);

        // A user account with no party ledger is treated as unauthorized, not not-found, because
        // the caller is not a dealer.
        var ledgerId = user.PartyLedgerId
            ?? throw new UnauthorizedAccessException("User is not linked to a party ledger account.");

        return await db.Ledgers.AsNoTracking().FirstOrDefaultAsync(l => l.Id == ledgerId, ct)
            ?? throw new NotFoundException(nameof(Ledger), ledgerId);
    }

    /// <summary>
    /// Loads an order voucher's payment picture and proves it is this party's own. Another party's order
    /// answers 404, so its existence is not revealed to the caller.
    /// </summary>
    public static async Task<LoadedOrderPayment> LoadOwselvaVansync(
        IApplicationDbContext db, Ledger ledger, Guid voucherId, CancellationToken ct)
    {
        // The load is scoped to the caller ledger's company, so a voucher id from another company
        // is not loaded as this dealer's order.
        var loaded = await OrderPaymentSummaryBuilder.LoadAsync(db, ledger.CompanyId, voucherId, ct);
        // This is the ownership check. A mismatch throws the same NotFound as a missing voucher,
        // so a dealer cannot probe for other dealers' orders.
        if (loaded.PartyLedgerId != ledger.Id)
            throw new NotFoundException("Voucher", voucherId);
        return loaded;
    }
}

// =====================================================================================================
// Query: what the dealer owes on an order.
// =====================================================================================================

/// <summary>The outstanding picture for one of the dealer's own orders.</summary>
public record GetPartyOrderPaymentQuery(Guid VoucherId) : IRequest<OrderPaymentSummaryDto>;

public class GetPartyOrderPaymentQueryHandler : IRequestHandler<GetPartyOrderPaymentQuery, OrderPaymentSummaryDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;

    public GetPartyOrderPaymentQueryHandler(IApplicationDbContext db, ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<OrderPaymentSummaryDto> Handle(GetPartyOrderPaymentQuery request, CancellationToken ct)
    {
        // The caller and ownership are resolved before anything is returned. The voucher id alone
        // never grants access.
        var ledger = await PartyCaller.ResolveLedgerAsync(_db, _currentUser, ct);
        var loaded = await PartyCaller.LoadOwselvaVansync(_db, ledger, request.VoucherId, ct);
        return loaded.Summary;
    }
}

// =====================================================================================================
// Command: start an online payment for an order.
// =====================================================================================================

/// <summary>
/// Creates the gateway's order for one of the dealer's own sales orders, and pre-registers the pending
/// payment against it.
///
/// The amount the caller asks to pay is validated against what the order still owes before the gateway
/// order is created for it.
/// </summary>
public record CreatePartyOrderGatewayPaymentCommand(Guid VoucherId, decimal Amount)
    : IRequest<PartyPaymentOrderDto>;

public class CreatePartyOrderGatewayPaymentCommandValidator : AbstractValidator<CreatePartyOrderGatewayPaymentCommand>
{
    public CreatePartyOrderGatewayPaymentCommandValidator()
    {
        RuleFor(x => x.VoucherId).NotEmpty();
        RuleFor(x => x.Amount).GreaterThan(0m).WithMessage("Payment amount must be greater than zero.");
    }
}

public class CreatePartyOrderGatewayPaymentCommandHandler
    : IRequestHandler<CreatePartyOrderGatewayPaymentCommand, PartyPaymentOrderDto>
{
    private const string DefaultCurrency = "INR";

    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IRazorpayClient _razorpay;

    public CreatePartyOrderGatewayPaymentCommandHandler(
        IApplicationDbContext db, ICurrentUserService currentUser, IRazorpayClient razorpay)
    {
        _db = db;
        _currentUser = currentUser;
        _razorpay = razorpay;
    }

    public async Task<PartyPaymentOrderDto> Handle(CreatePartyOrderGatewayPaymentCommand request, CancellationToken ct)
    {
        var ledger = await PartyCaller.ResolveLedgerAsync(_db, _currentUser, ct);
        var loaded = await PartyCaller.LoadOwselvaVansync(_db, ledger, request.VoucherId, ct);

        // Checked before amount validation and before any call to the gateway, so no gateway order
        // is created for a company without gateway setup.
        if (!loaded.Summary.GatewayConfigured)
            throw new ConflictException("Online payment is not set up for this company. Please pay by UPI or contact us.");

        // The explicit amount, validated — the same rule the offline order procedure applies, so the modes
        // cannot disagree about what is payable.
        var amount = OrderPaymentSummaryBuilder.ValidateAmount(loaded.Summary, request.Amount);

        // The company is loaded after ownership and amount checks pass, and it supplies the
        // gateway credentials context passed to CreateOrderAsync.
        var company = await _db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == ledger.CompanyId, ct)
            ?? throw new NotFoundException(nameof(Company), ledger.CompanyId);

        // Unique per attempt, so retrying for the same order is not "a duplicate order".
        string? receipt = $"order-{loaded.Summary.VoucherNumber}-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        // The gateway order is created before anything is saved locally. If SaveChangesAsync later
        // fails, the gateway order exists with no local row.
        var result = await _razorpay.CreateOrderAsync(company, amount, DefaultCurrency, receipt, ct);

        // The locally validated amount is stored, not a value echoed by the gateway, and the
        // gateway's currency is stored as returned.
        var gatewayOrder = new PaymentGatewayOrder(
            company.Id, ledger.Id, amount, result.Currency, result.GatewayOrderId, loaded.Summary.VoucherNumber);
        // Both the gateway-order row and the pending OrderPayment are added before one
        // SaveChangesAsync, so they are committed together.
        _db.PaymentGatewayOrders.Add(gatewayOrder);

        // The pending payment row, against the ORDER voucher, keyed by the gateway's order id.
        _db.OrderPayments.Add(new OrderPayment(
            company.Id,
            request.VoucherId,
            ledger.Id,
            amount,
            OrderPaymentMethod.Gateway,
            "Dealer",
            result.GatewayOrderId));

        // Nothing is persisted before this point. A failure here leaves no local trace of the
        // attempt.
        await _db.SaveChangesAsync(ct);

        // The gateway's KeyId and paise amount go back to the client to open checkout. The rupee
        // amount is returned alongside for display.
        return new PartyPaymentOrderDto(
            gatewayOrder.Id,
            result.GatewayOrderId,
            result.KeyId,
            result.AmountPaise,
            amount,
            result.Currency,
            company.Name,
            ledger.Name,
            ledger.Email,
            ledger.PhoneNumber);
    }
}

// =====================================================================================================
// Command: record an offline (UPI / bank) payment for an order.
// =====================================================================================================

/// <summary>
/// Confirms a UPI / bank payment the dealer made OUTSIDE ElraTro, against a sales order they own.
///
/// The dealer enters the UTR from their banking app, and the payment is recorded through UpiPaymentRecorder.
///
/// Ownership is enforced against the CALLER's token: a dealer can only confirm their own orders.
/// </summary>
public record RecordPartyUpiPaymentCommand(Guid VoucherId, decimal Amount, string Utr)
    : IRequest<OrderPaymentSummaryDto>;

public class RecordPartyUpiPaymentCommandValidator : AbstractValidator<RecordPartyUpiPaymentCommand>
{
    public RecordPartyUpiPaymentCommandValidator()
    {
        RuleFor(x => x.VoucherId).NotEmpty();
        RuleFor(x => x.Amount).GreaterThan(0m).WithMessage("Payment amount must be greater than zero.");
        // The UTR format rule is shared through UpiUtr, so this validator and any other user of
        // that rule check UTRs the same way.
        UpiUtr.AddRule(RuleFor(x => x.Utr));
    }
}

public class RecordPartyUpiPaymentCommandHandler
    : IRequestHandler<RecordPartyUpiPaymentCommand, OrderPaymentSummaryDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly ISender _sender;
    private readonly IDateTimeProvider _clock;

    public RecordPartyUpiPaymentCommandHandler(
        IApplicationDbContext db, ICurrentUserService currentUser, ISender sender, IDateTimeProvider clock)
    {
        _db = db;
        _currentUser = currentUser;
        _sender = sender;
        _clock = clock;
    }

    public async Task<OrderPaymentSummaryDto> Handle(RecordPartyUpiPaymentCommand request, CancellationToken ct)
    {
        var ledger = await PartyCaller.ResolveLedgerAsync(_db, _currentUser, ct);
        // Ownership is proven before recording. UpiPaymentRecorder receives an already-verified
        // order and the caller's own ledger id.
        var loaded = await PartyCaller.LoadOwselvaVansync(_db, ledger, request.VoucherId, ct);

        return await UpiPaymentRecorder.RecordAsync(
            _db, _sender, _clock, loaded, ledger.Id, request.Amount, request.Utr, "Dealer", ct);
    }
}
