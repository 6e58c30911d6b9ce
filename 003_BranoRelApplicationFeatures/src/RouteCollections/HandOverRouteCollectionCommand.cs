/*
 * Records the office receiving the cash a route collection brought back. The counted amount is
 * rounded to two decimals and compared with the collection's total. Any shortfall or excess is
 * written at the front of the note, and then the entity's HandOver is called and saved. The entity
 * decides whether a hand-over is allowed, and its refusal surfaces as a conflict.
 */
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.RouteCollections;

/// <summary>
/// The route crew handing the cash they brought back. Nothing posts - the amount is the cash counted.
/// Differences from the sheet total are folded into the note so they stay visible.
/// </summary>
public record HandOverRouteCollectionCommand(
    Guid                           CompanyId,
    Guid                           Id,
    HandOverRouteCollectionRequest Request) : IRequest<RouteCollectionDto>, ICompanyScopedRequest;

public class HandOverRouteCollectionCommandValidator : AbstractValidator<HandOverRouteCollectionCommand>
{
    public HandOverRouteCollectionCommandValidator()
    {
        RuleFor(x => x.Request.ReceivedBy)
            .NotEmpty().WithMessage("Enter who received the cash at the office.")
            .MaximumLength(100);
        // Zero is allowed, so a crew returning no cash can still be recorded. When the total is
        // above zero, the whole total is then reported as short.
        RuleFor(x => x.Request.Amount).GreaterThanOrEqualTo(0).LessThanOrEqualTo(999_999_999m);
        RuleFor(x => x.Request.Note).MaximumLength(500);
    }
}

public class HandOverRouteCollectionCommandHandler : IRequestHandler<HandOverRouteCollectionCommand, RouteCollectionDto>
{
    private readonly IApplicationDbContext _db;

    public HandOverRouteCollectionCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<RouteCollectionDto> Handle(HandOverRouteCollectionCommand request, CancellationToken ct)
    {
        var entity = await _db.RouteCollections.FirstOrDefaultAsync(
                         x => x.Id == request.Id && x.CompanyId == request.CompanyId, ct)
                     ?? throw new NotFoundException("Line receipt", request.Id);

        // 2dp so what is typed, shown and posted all agree.
        var amount = Math.Round(request.Request.Amount, 2, MidpointRounding.AwayFromZero);

        var note = request.Request.Note;
        // The comparison is an exact decimal match after rounding. A match leaves the note as
        // given.
        if (amount != entity.TotalAmount)
        {
            var diff  = amount - entity.TotalAmount;
            // Example: with a total of 1000, an amount of 950 gives diff -50 and a "Short by"
            // label for 50. An amount of 1020 gives an "Excess" label for 20.
            var label = diff < 0 ? "Short by Rs." + RouteCollectionRules.Money(-diff) : "Excess Rs." + RouteCollectionRules.Money(diff);
            // Any user note is trimmed and follows the label after ". ".
            note      = string.IsNullOrWhiteSpace(note) ? label : label + ". " + note.Trim();
        }

        try { entity.HandOver(request.Request.ReceivedBy, amount, note); }
        catch (InvalidOperationException ex) { throw new ConflictException(ex.Message); }

        await _db.SaveChangesAsync(ct);

        var cashLedgerName = await _db.Ledgers.AsNoTracking()
            .Where(l => l.Id == entity.CashLedgerId)
            .Select(l => l.Name)
            .FirstOrDefaultAsync(ct);

        return RouteCollectionData.ToDto(entity, cashLedgerName);
    }
}
