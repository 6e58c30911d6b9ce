using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Printing;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Layouts;

// ============================================================
//  Saving a layout
// ============================================================

public class SavePrintLayoutCommandHandler(IApplicationDbContext db)
    : IRequestHandler<SavePrintLayoutCommand, PrintLayoutDto>
{
    /// <summary>
    /// Resolves to a layout DTO; throws Conflict on a duplicate name, a change of kind, or an
    /// unrequested change, and NotFound for an id outside the company.
    /// </summary>
    public async Task<PrintLayoutDto> Handle(SavePrintLayoutCommand request, CancellationToken ct)
    {
        var kind = PrintLayoutRules.NormaliseKind(request.Kind);

        // The layout is checked and cleaned up BEFORE it is stored - a junk file never
        // reaches the database. The cleaned-up JSON is what gets stored and printed.
        var checkedLayout = PrintLayoutRules.CheckedLayout(request.LayoutJson, kind);
        // Serialising the cleaned layout here means the stored JSON and the comparison in
        // SameLayout use the same form.
        var json = checkedLayout.ToJson();
        var name = request.Name.Trim();

        // One layout per name, per kind - a document form and a label layout can share a name.
        var nameTaken = await db.PrintLayouts.AnyAsync(l => l.CompanyId == request.CompanyId
            && l.Kind == kind
            && l.Name == name
            && (request.LayoutId == null || l.Id != request.LayoutId.Value), ct);
        // The uniqueness check leaves out the layout being saved, so re-saving it under its own
        // name is not a clash.
        if (nameTaken)
            throw new ConflictException($"A layout named \"{name}\" already exists.");

        PrintLayout entity;
        if (request.LayoutId is { } id)
        {
            var existing = await db.PrintLayouts.FirstOrDefaultAsync(
                l => l.Id == id && l.CompanyId == request.CompanyId, ct)
                ?? throw new NotFoundException(nameof(PrintLayout), id);

            // Kind is checked after the company-scoped lookup, so a layout from another company
            // reports NotFound rather than this conflict.
            if (existing.Kind != kind)
                throw new ConflictException("A layout cannot change between a document and a label layout.");

            // Saving the layout the app currently prints onto changes what it prints - so an
            // existing layout is only ever replaced on purpose. Otherwise the way to go is Save
            // as new: the original stays as it is, and a changed layout is filed under a name you
            // choose.
            var changed = !string.Equals(existing.Name, name, StringComparison.Ordinal)
                || !SameLayout(existing.LayoutJson, json, kind);

            if (changed && !request.Replace)
                throw new ConflictException(DesignerSaveRules.LayoutNotOverwritten);

            // An unchanged layout is not rewritten, so saving it again with Replace set leaves the
            // stored JSON as it is.
            if (changed)
                existing.Update(name, json);

            entity = existing;
        }
        else
        {
            var layout = new PrintLayout(request.CompanyId, name, kind, json);
            db.PrintLayouts.Add(layout);
            entity = layout;
        }

        entity.SetActive(request.IsActive);
        // An inactive layout is default for nothing; clearing happens on every inactive save, even
        // when the layout was already inactive.
        if (!request.IsActive) entity.SetDefaultFor([]);

        await db.SaveChangesAsync(ct);
        return PrintLayoutRules.Full(entity);
    }

    // Two layouts count as the same when the stored one, checked and cleaned up the same
    // way, comes out as the same JSON.
    private static bool SameLayout(string stored, string json, string kind)
    {
        // Identical text settles it without running the check again.
        if (string.Equals(stored, json, StringComparison.Ordinal)) return true;

        try
        {
            return string.Equals(
                PrintLayoutRules.CheckedLayout(stored, kind).ToJson(),
                json, StringComparison.Ordinal);
        }
        catch (Exception)
        {
            // A stored layout that no longer passes the check counts as changed, so saving over it
            // needs Replace.
            return false;
        }
    }
}
