/*
 * Deletes one company's print layout by id when a DeletePrintLayoutCommand is sent through
 * MediatR, finding, removing and saving it in one handler call.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Printing;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Layouts;

// ============================================================
//  Deleting a layout
// ============================================================

public record DeletePrintLayoutCommand(Guid CompanyId, Guid LayoutId)
    : ICompanyScopedRequest, IRequest;

public class DeletePrintLayoutCommandHandler(IApplicationDbContext db)
    : IRequestHandler<DeletePrintLayoutCommand>
{
    public async Task Handle(DeletePrintLayoutCommand request, CancellationToken ct)
    {
        // Matching the company id as well as the layout id means a layout of another company
        // raises NotFoundException instead of being deleted.
        var layout = await db.PrintLayouts.FirstOrDefaultAsync(
            l => l.Id == request.LayoutId && l.CompanyId == request.CompanyId, ct)
            ?? throw new NotFoundException(nameof(PrintLayout), request.LayoutId);

        db.PrintLayouts.Remove(layout);
        // Remove only marks the entity; nothing leaves the database until SaveChangesAsync runs.
        await db.SaveChangesAsync(ct);
    }
}
