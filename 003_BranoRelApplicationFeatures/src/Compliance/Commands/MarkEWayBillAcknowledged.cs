/*
 * Writes the number, date and optional validity end that the e-Way Bill portal issued onto an
 * existing e-Way Bill record. The validator requires the company, the record id and the number.
 * The handler then loads the record within that company, applies the details through the entity,
 * and saves.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Compliance;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Compliance.Commands;

/// <summary>
/// ValidUpto may be null, and the validator sets no rule on EwbDate or ValidUpto.
/// </summary>
public record MarkEWayBillAcknowledgedCommand(
    Guid CompanyId,
    Guid RecordId,
    string EwbNumber,
    DateOnly EwbDate,
    DateOnly? ValidUpto)
    : IRequest<Unit>, ICompanyScopedRequest;

public class MarkEWayBillAcknowledgedCommandValidator : AbstractValidator<MarkEWayBillAcknowledgedCommand>
{
    public MarkEWayBillAcknowledgedCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.RecordId).NotEmpty();
        RuleFor(x => x.EwbNumber).NotEmpty()
            .WithMessage("The e-Way Bill number the portal issued is required.");
    }
}

public class MarkEWayBillAcknowledgedCommandHandler
    : IRequestHandler<MarkEWayBillAcknowledgedCommand, Unit>
{
    private readonly IApplicationDbContext _db;

    public MarkEWayBillAcknowledgedCommandHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<Unit> Handle(MarkEWayBillAcknowledgedCommand request, CancellationToken ct)
    {
        // Matching on both Id and CompanyId means a record id from another company is reported as
        // not found rather than updated.
        var record = await _db.EWayBillRecords
            .FirstOrDefaultAsync(r => r.Id == request.RecordId && r.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(EWayBillRecord), request.RecordId);

        // Stores the returned e-Way Bill details on the record.
        record.MarkAcknowledged(request.EwbNumber, request.EwbDate, request.ValidUpto);

        // The details set by MarkAcknowledged are written to the database here.
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
