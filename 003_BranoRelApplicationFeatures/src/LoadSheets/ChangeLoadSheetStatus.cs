/*
 * Sets a load sheet to a status given by name. It checks the name, then the company scope, then
 * the domain's transition rule, and only then saves. It returns the sheet's header and totals as a
 * summary. Bad names and rejected transitions both surface as ConflictException; a missing sheet
 * surfaces as NotFoundException.
 */
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.LoadSheets;

/// <summary>
/// Changes the status of a load sheet.
/// </summary>
public sealed record ChangeLoadSheetStatusCommand(
    Guid CompanyId,
    Guid LoadSheetId,
    string Status) : IRequest<LoadSheetSummaryDto>, ICompanyScopedRequest;

public class ChangeLoadSheetStatusCommandHandler(IApplicationDbContext db) : IRequestHandler<ChangeLoadSheetStatusCommand, LoadSheetSummaryDto>
{
    public async Task<LoadSheetSummaryDto> Handle(ChangeLoadSheetStatusCommand request, CancellationToken ct)
    {
        // Enum.TryParse also accepts numeric strings, so "42" parses to an undefined value, which
        // IsDefined then rejects. Matching ignores case, so "loaded" is accepted.
        if (!Enum.TryParse(request.Status, ignoreCase: true, out LoadSheetStatus next) || !Enum.IsDefined(next))
            throw new ConflictException("Pick a valid status: Draft, Loaded, Dispatched, Delivered or Cancelled.");

        // Filtering on CompanyId as well means another company's sheet reads as not found.
        LoadSheet sheet = await db.LoadSheets.Include(s => s.Vouchers)
                .FirstOrDefaultAsync(s => s.Id == request.LoadSheetId && s.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(LoadSheet), request.LoadSheetId);

        try
        {
            sheet.ChangeStatus(next);
        }
        catch (InvalidOperationException e)
        {
            throw new ConflictException(e.Message);
        }

        // Reached only when ChangeStatus accepted the move, so a rejected status never reaches the
        // database.
        await db.SaveChangesAsync(ct);
        return new LoadSheetSummaryDto(sheet.Id, sheet.Number, sheet.SheetDate, sheet.Status.ToString(), sheet.RouteName,
            sheet.VehicleNumber, sheet.DriverName, sheet.TotalParties, sheet.TotalBills, sheet.TotalQuantity, sheet.TotalAmount, sheet.TotalWeight,
            sheet.DispatchedAtUtc, sheet.DeliveredAtUtc);
    }
}
