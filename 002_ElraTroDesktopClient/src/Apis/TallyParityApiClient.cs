/*
 * Three immutable request records: a DateOnly window with an Authoritative flag and optional
 * Extras, a cancel by VoucherIds and TallyGuids, and an issue update carrying Action text.
 */
using System.Net.Http.Json;

namespace ElraTro.Desktop.Client.Apis;

public record TallyParityReportRequest(
    DateOnly WindowFrom,
    DateOnly WindowTo,
    bool Authoritative,
    List<BranoRel.Application.Features.TallyImport.Dtos.TallyReportedExtraDto>? Extras = null);

public record TallyParityCancelRequest(
    List<Guid> VoucherIds,
    List<string> TallyGuids,
    bool IncludeManual = false);

public record UpdateTallySyncIssuesRequest(
    List<Guid> IssueIds,
    string Action,
    string? Note = null);
