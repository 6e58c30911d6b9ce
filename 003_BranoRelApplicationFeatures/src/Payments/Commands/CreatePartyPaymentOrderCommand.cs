/*
 * Creates an online payment order for the signed-in party user. It walks from the caller's user id
 * to their linked party ledger and then to that ledger's company, throwing an unauthorized or
 * not-found exception if any step fails. It then asks the Razorpay client for an order and stores
 * a PaymentGatewayOrder that links the company, ledger, amount and gateway order id. It returns
 * the gateway details together with the ledger's contact data. The validator requires a positive
 * amount.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Payments.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Payments.Commands;

/// <summary>
/// Creates a Razorpay order for the currently authenticated party-portal user's own ledger.
/// Resolves the ledger from <see cref="ICurrentUserService.UserId"/> &rarr; <c>ApplicationUser.PartyLedgerId</c>
/// rather than trusting a client-supplied ledger id, so a user can only ever pay their own invoices.
/// </summary>
public record CreatePartyPaymentOrderCommand(
    decimal Amount,
    string? BillReference = null) : IRequest<PartyPaymentOrderDto>;

public class CreatePartyPaymentOrderCommandValidator : AbstractValidator<CreatePartyPaymentOrderCommand>
{
    public CreatePartyPaymentOrderCommandValidator()
    {
        // Zero and negative amounts, such as 0 or -5, fail with this message.
        RuleFor(x => x.Amount)
            .GreaterThan(0)
            .WithMessage("Payment amount must be greater than zero.");
    }
}

public class CreatePartyPaymentOrderCommandHandler : IRequestHandler<CreatePartyPaymentOrderCommand, PartyPaymentOrderDto>
{
    // INR is the only currency this flow supports.
    private const string DefaultCurrency = "INR";

    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly IRazorpayClient _razorpayClient;

    public CreatePartyPaymentOrderCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        IRazorpayClient razorpayClient)
    {
        _db = db;
        _currentUser = currentUser;
        _razorpayClient = razorpayClient;
    }

    public async Task<PartyPaymentOrderDto> Handle(CreatePartyPaymentOrderCommand request, CancellationToken cancellationToken)
    {
        // The pattern binds a non-null user id; a null id means no authenticated caller.
        if (_currentUser.UserId is not { } userId)
            throw new UnauthorizedAccessException("Authentication required.");

        var user = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, cancellationToken)
            ?? throw new NotFoundException(nameof(BranoRel.Domain.Entities.Identity.ApplicationUser), userId);
        // A user with no linked ledger is refused as unauthorized, not reported as not found.
        if (user.PartyLedgerId is not { } ledgerId)
            throw new UnauthorizedAccessException("User is not linked to a party ledger account.");

        var ledger = await _db.Ledgers.AsNoTracking().FirstOrDefaultAsync(l => l.Id == ledgerId, cancellationToken)
            ?? throw new NotFoundException(nameof(Ledger), ledgerId);
        // The company comes from the ledger, never from the request, and is passed to the Razorpay
        // client.
        var company = await _db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == ledger.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Company), ledger.CompanyId);

        // The ledger id is written as 32 hex digits with no hyphens, followed by Unix seconds. Two
        // orders for one ledger in the same second get the same receipt.
        var receipt = $"party-{ledger.Id:N}-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        var razorpay = await _razorpayClient.CreateOrderAsync(company, request.Amount, DefaultCurrency, receipt, cancellationToken);

        // The currency stored here is the one the gateway returns, not DefaultCurrency.
        var gatewayOrder = new PaymentGatewayOrder(
            company.Id,
            ledger.Id,
            request.Amount,
            razorpay.Currency,
            razorpay.GatewayOrderId,
            request.BillReference);
        _db.PaymentGatewayOrders.Add(gatewayOrder);

        await _db.SaveChangesAsync(cancellationToken);

        // Both the gateway's paise amount and the original request amount are returned.
        return new PartyPaymentOrderDto(
            gatewayOrder.Id,
            razorpay.GatewayOrderId,
            razorpay.KeyId,
            razorpay.AmountPaise,
            request.Amount,
            razorpay.Currency,
            company.Name,
            ledger.Name,
            ledger.Email,
            ledger.PhoneNumber);
    }
}
