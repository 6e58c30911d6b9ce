using BranoRel.Application.Features.TallyImport.Dtos;

namespace BranoRel.Api.Controllers;

// Bodies of TallyImportController's parity-audit and sync-issue actions, as the desktop client sends them.

public record TallyParityReportRequest(
    DateOnly WindowFrom,
    DateOnly WindowTo,
    bool Authoritative,
    List<TallyReportedExtraDto>? Extras = null);

public record TallyParityCancelRequest(
    List<Guid> VoucherIds,
    List<string> TallyGuids,
    bool IncludeManual = false);

public record UpdateTallySyncIssuesRequest(
    List<Guid> IssueIds,
    string Action,
    string? Note = null);
