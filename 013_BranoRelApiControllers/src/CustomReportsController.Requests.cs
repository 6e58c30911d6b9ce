using System;

namespace BranoRel.Api.Controllers;

/// <summary>Saving a report just needs name, description, and the JSON definition.</summary>
public record SaveCustomReportRequest(
    string  Name,
    string? Description,
    string  DefinitionJson);

/// <summary>
/// Either a saved-report id OR an inline definition, optional date bounds.
/// </summary>
public record RunCustomReportRequest(
    Guid?    ReportId,
    string?  DefinitionJson,
    DateOnly? FromDate,
    DateOnly? ToDate);
