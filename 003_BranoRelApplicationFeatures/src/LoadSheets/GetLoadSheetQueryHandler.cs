/*
 * Reads one company's load sheet without tracking and builds its full DTO. It passes the bills in
 * their stored Sequence order and a null header, so LoadSheetQueries.ToDtoAsync works from the
 * saved sheet alone.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.LoadSheets;

public sealed class GetLoadSheetQueryHandler(IApplicationDbContext db) : IRequestHandler<GetLoadSheetQuery, LoadSheetDto>
{
    public async Task<LoadSheetDto> Handle(GetLoadSheetQuery request, CancellationToken ct)
    {
        LoadSheet sheet = await db.LoadSheets.AsNoTracking()
                .Include(s => s.Vouchers)
                .FirstOrDefaultAsync(s => s.Id == request.LoadSheetId && s.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(LoadSheet), request.LoadSheetId);

        // Ordering by Sequence returns the bills in their saved order rather than in database
        // order.
        List<Guid> voucherOrder = sheet.Vouchers.OrderBy(v => v.Sequence).Select(v => v.VoucherId).ToList();

        return await LoadSheetQueries.ToDtoAsync(db, sheet, request.CompanyId, voucherOrder, header: null, ct);
    }
}
