/*
 * Saves a company's cash count for one date by denomination and returns it compared against the
 * book closing cash. The handler first confirms the company exists. It then gets that date's
 * closing cash through the Cash Daybook query sent via the mediator. Next it updates the company's
 * non-deleted row for the date, or adds one, and saves. The reply is built from the entity after
 * the update, so it reports the stored values and not the request.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Application.Features.Reports.Queries;
using BranoRel.Domain.Common;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Reports;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Commands;

public record SaveCashDenominationCommand(Guid CompanyId, SaveCashDenominationDto Dto)
    : IRequest<CashDenominationDto>, ICompanyScopedRequest;

public class SaveCashDenominationCommandHandler(IApplicationDbContext db, IMediator mediator)
    : IRequestHandler<SaveCashDenominationCommand, CashDenominationDto>
{
    public async Task<CashDenominationDto> Handle(SaveCashDenominationCommand request, CancellationToken cancellationToken)
    {
        // Only whether the company exists matters here, so it is read without tracking; a missing
        // company throws before any query or write runs.
        if (await db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == request.CompanyId, cancellationToken) is null)
            throw new NotFoundException(nameof(Company), request.CompanyId);

        var dto = request.Dto;

        // current book balance, taken from the Cash Daybook query
        var day = await mediator.Send(new GetCashDaybookQuery(request.CompanyId, dto.Date), cancellationToken);
        var bookClosingCash = day.ClosingCash;

        // Soft-deleted rows are filtered out, so a deleted count for the same date is never
        // revived; a new row is added instead.
        var existing = await db.CashDenominations.FirstOrDefaultAsync(
            d => d.CompanyId == request.CompanyId && d.Date == dto.Date && !d.IsDeleted, cancellationToken);
        if (existing is null)
        {
            existing = new CashDenomination(request.CompanyId, dto.Date);
            db.CashDenominations.Add(existing);
        }

        // The book figure goes in with the counts, and TotalAmount, ClosingCash and Difference are
        // read back from the entity afterwards.
        existing.UpdateCounts(
            dto.Notes2000, dto.Notes500, dto.Notes200, dto.Notes100, dto.Notes50,
            dto.Notes20, dto.Notes10, dto.Notes5, dto.Coins2, dto.Coins1,
            bookClosingCash, dto.Remarks);

        await db.SaveChangesAsync(cancellationToken);

        // The match flag compares both sides rounded to 2 decimals away from zero, so 1500.004
        // counted against 1500.00 book counts as a match. When LastModifiedAtUtc is null, the
        // creation time is reported.
        return new CashDenominationDto(
            existing.Notes2000, existing.Notes500, existing.Notes200, existing.Notes100, existing.Notes50,
            existing.Notes20, existing.Notes10, existing.Notes5, existing.Coins2, existing.Coins1,
            existing.TotalAmount, existing.ClosingCash, existing.Difference,
            Math.Round(existing.TotalAmount, 2, MidpointRounding.AwayFromZero)
                == Math.Round(existing.ClosingCash, 2, MidpointRounding.AwayFromZero),
            existing.Remarks, existing.LastModifiedAtUtc ?? existing.CreatedAtUtc);
    }
}
