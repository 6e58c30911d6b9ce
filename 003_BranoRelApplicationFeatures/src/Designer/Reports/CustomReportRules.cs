/*
 * Turns report-definition JSON into a checked ReportDefinition, reporting size, parse and
 * engine-validation failures as a ValidationAppException keyed on DefinitionJson, and maps
 * CustomReport entities to summary and full DTOs.
 */
using System.Linq;
using BranoRel.Domain.Entities.Reports;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.Designer.Reports;

internal static class CustomReportRules
{
    /// <summary>Parse + validate a definition, throwing the standard validation error on any
    /// problem.</summary>
    public static ReportDefinition Checked(string json)
    {
        // Strings over 500,000 characters are rejected before any parsing is attempted.
        if (json.Length > 500_000)
            throw new ValidationAppException(new Dictionary<string, string[]> { ["DefinitionJson"] = new[] { "The report definition is too large." } });

        ReportDefinition def;
        try { def = ReportDefinition.Parse(json); }
        catch (ReportDesignException ex) { throw new ValidationAppException(new Dictionary<string, string[]> { ["DefinitionJson"] = new[] { ex.Message } }); }

        var errors = ReportEngine.Validate(def);
        if (errors.Count > 0)
            throw new ValidationAppException(new Dictionary<string, string[]> { ["DefinitionJson"] = errors.Take(25).ToArray() });

        return def;
    }

    /// <summary>
    /// The timestamp falls back to CreatedAtUtc when LastModifiedAtUtc is null.
    /// </summary>
    public static CustomReportSummaryDto Summary(CustomReport r) =>
        new(r.Id, r.Name, r.Source, r.Description, r.LastModifiedAtUtc ?? r.CreatedAtUtc);

    public static CustomReportDto Full(CustomReport r) =>
        new(r.Id, r.Name, r.Source, r.Description, r.DefinitionJson, r.LastModifiedAtUtc ?? r.CreatedAtUtc);
}
