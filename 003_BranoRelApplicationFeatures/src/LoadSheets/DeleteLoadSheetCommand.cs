/*
 * Deletes a company's load sheet: the handler finds it within that company, accepts only draft or
 * cancelled sheets, removes its voucher links, flags it deleted, and writes everything in one
 * save.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.LoadSheets;

public record DeleteLoadSheetCommand(
    Guid CompanyId,
    Guid LoadSheetId) : IRequest, ICompanyScopedRequest;

public class DeleteLoadSheetCommandHandler : IRequestHandler<DeleteLoadSheetCommand>
{
    private readonly IApplicationDbContext _db;

    public DeleteLoadSheetCommandHandler(IApplicationDbContext db) { _db = db; }

    public async Task Handle(DeleteLoadSheetCommand request, CancellationToken ct)
    {
        // Matching on CompanyId as well as Id means a sheet owned by another company is reported
        // as not found.
        var sheet = await _db.LoadSheets
            .FirstOrDefaultAsync(s => s.Id == request.LoadSheetId && s.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(LoadSheet), request.LoadSheetId);

        // Any other status is refused with a conflict that names the status in lower case, and
        // nothing is changed.
        if (sheet.Status != LoadSheetStatus.Draft && sheet.Status != LoadSheetStatus.Cancelled)
            throw new ConflictException(
                $"Load sheet {sheet.Number} is {sheet.Status.ToString().ToLowerInvariant()}. " +
                "Only a draft or cancelled sheet can be deleted.");

        // The links are loaded first so RemoveRange has tracked entities to mark. An empty list
        // removes nothing.
        var links = await _db.LoadSheetVouchers
            .Where(v => v.LoadSheetId == sheet.Id)
            .ToListAsync(ct);
        _db.LoadSheetVouchers.RemoveRange(links);

        // Soft delete; the sheet's voucher links are removed above.
        sheet.IsDeleted = true;
        sheet.DeletedAtUtc = DateTimeOffset.UtcNow;

        // The link removals and the deletion flags are written together in this single call.
        await _db.SaveChangesAsync(ct);
    }
}
