namespace BranoRel.Application.Features.TallyImport.Dtos;

/// <summary>Master-count audit for one category.</summary>
public record TallyMasterAuditRowDto(
    string Category,
    bool Comparable,
    int InTally,
    int InErp,
    int NotInTally,
    int Removable,
    int InUse,
    int SystemDefined,
    int Removed,
    int Failed);

/// <summary>An ERP-side master absent in Tally, and why it can't be removed.</summary>
public record TallyMasterExtraDto(
    string Category,
    Guid Id,
    string Name,
    string Status,
    string? Reason);
