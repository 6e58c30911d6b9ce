namespace BranoRel.Application.Features.Designer.Reports;

using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Reports;
using BranoRel.Shared.Exceptions;

/// <summary>
/// Saves a report as a new row of the company; a request carrying an id only succeeds when nothing
/// has changed, and then the stored report comes back untouched.
/// </summary>
public class SaveCustomReportCommandHandler : IRequestHandler<SaveCustomReportCommand, CustomReportDto>
{
    private readonly IApplicationDbContext _db;

    public SaveCustomReportCommandHandler(IApplicationDbContext db) => _db = db;

    public async Task<CustomReportDto> Handle(SaveCustomReportCommand request, CancellationToken ct)
    {
        // Validate the definition first — the service will not store one the page cannot produce.
        var def = CustomReportRules.Checked(request.DefinitionJson);
        // The stored form is the validated definition written out again, so equal meaning gives
        // equal text when compared later.
        var json = def.ToJson();
        var name = request.Name.Trim();

        // Names are unique per company, compared after trimming; when an id is given that report
        // itself does not count as a clash.
        if (await _db.CustomReports.AnyAsync(
                r => r.CompanyId == request.CompanyId && r.Name == name
                     && (request.ReportId == null || r.Id != request.ReportId), ct))
            throw new ConflictException($"A report named \"{name}\" already exists.");

        // Saved reports are never overwritten: an unchanged one is returned as it is, a changed one must be saved as new.
        if (request.ReportId is { } id)
        {
            // The company filter keeps a caller from reaching another company's report by id; a
            // foreign id reads as not found.
            var found = await _db.CustomReports.FirstOrDefaultAsync(r => r.Id == id && r.CompanyId == request.CompanyId, ct)
                        ?? throw new NotFoundException(nameof(CustomReport), id);
            // Blank and missing descriptions both count as no description, and surrounding spaces
            // are ignored, so only a real change in text conflicts.
            var newDescription = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();
            var sameDescription = string.IsNullOrWhiteSpace(found.Description) ? null : found.Description.Trim();
            if (!string.Equals(found.Name, name, StringComparison.Ordinal)
                || !string.Equals(sameDescription, newDescription, StringComparison.Ordinal)
                || !SameDefinition(found.DefinitionJson, json))
                throw new ConflictException(
                    "Saved reports are never overwritten - use \"Save as new\" and give your changed report a new name. The original stays as it is.");

            return CustomReportRules.Full(found);
        }

        // The description is passed as sent, not trimmed, unlike the name.
        var entity = new CustomReport(request.CompanyId, name, def.Source, request.Description, json);
        _db.CustomReports.Add(entity);
        await _db.SaveChangesAsync(ct);
        return CustomReportRules.Full(entity);
    }

    /// <summary>
    /// True when the two definitions mean the same thing: the stored one, validated and written out again, equals the new one.
    /// </summary>
    private static bool SameDefinition(string stored, string json)
    {
        // Identical text settles it without re-validating the stored definition.
        if (string.Equals(stored, json, StringComparison.Ordinal)) return true;
        try { return string.Equals(CustomReportRules.Checked(stored).ToJson(), json, StringComparison.Ordinal); }
        catch (Exception) { return false; }   // a stored row that no longer validates is certainly not what was left untouched
    }
}
