namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// One company in a group report, with whether it was included and a note.
/// </summary>
public record GroupReportCompanyDto(
    Guid CompanyId,
    string Name,
    bool Included,
    string? Note);
