using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Printing;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Designer.Layouts;

/// <summary>
/// Toggles which prints a layout is the company's chosen one for.
/// Every other layout of the company gives up those prints first,
/// so at most one layout ever claims a print.
/// </summary>
public class SetPrintLayoutDefaultsCommandHandler : IRequestHandler<SetPrintLayoutDefaultsCommand, PrintLayoutSummaryDto>
{
    private readonly IApplicationDbContext _db;

    public SetPrintLayoutDefaultsCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<PrintLayoutSummaryDto> Handle(SetPrintLayoutDefaultsCommand request, CancellationToken ct)
    {
        // Loading every layout of the company once serves both the lookup and the clean-up of the
        // others. A layout id from another company is reported as not found.
        var all = await _db.PrintLayouts.Where(l => l.CompanyId == request.CompanyId).ToListAsync(ct);
        var layout = all.FirstOrDefault(l => l.Id == request.LayoutId)
            ?? throw new NotFoundException(nameof(PrintLayout), request.LayoutId);

        var allowed = PrintLayoutRules.ChoicesFor(layout.Kind);

        // A null list counts as empty. Entries left blank after trimming are dropped, so an empty
        // request clears every default of this layout.
        var asked = (request.DefaultFor ?? [])
            .Select(c => c.Trim())
            .Where(c => c.Length > 0)
            .ToList();

        var invalid = asked.Where(c => !allowed.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
        if (invalid.Count > 0)
        {
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                ["DefaultFor"] = ["Not a print this layout can be the default for: " + string.Join(", ", invalid)],
            });
        }

        // Only adding defaults needs an active layout; clearing them is allowed while it is
        // switched off.
        if (asked.Count > 0 && !layout.IsActive)
        {
            throw new ConflictException("Switch the layout on before making it a default.");
        }

        // Canonical spelling (as the rules list it), not as the caller typed it —
        // it is what gets matched against.
        var canonical = asked
            .Select(w => allowed.First(a => a.Equals(w, StringComparison.OrdinalIgnoreCase)))
            .Distinct()
            .ToList();

        foreach (var other in all.Where(l => l.Id != layout.Id))
        {
            var kept = other.DefaultCategories()
                .Where(c => !canonical.Contains(c, StringComparer.OrdinalIgnoreCase))
                .ToList();

            // Only layouts that actually lost a print get rewritten.
            if (kept.Count != other.DefaultCategories().Count)
            {
                other.SetDefaultFor(kept);
            }
        }

        // The others give up the prints before this layout claims them, and one save stores both
        // changes together.
        layout.SetDefaultFor(canonical);

        await _db.SaveChangesAsync(ct);

        return PrintLayoutRules.Summary(layout);
    }
}
