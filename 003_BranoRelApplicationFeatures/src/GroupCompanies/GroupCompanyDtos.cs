/*
 * Records for group companies: a list summary with member names, a detail view whose members carry
 * a sort order, and a save request made of a name plus company ids.
 */
namespace BranoRel.Application.Features.GroupCompanies;

public record GroupCompanySummaryDto(
    Guid Id,
    string Name,
    int MemberCount,
    IReadOnlyList<string> MemberNames);

public record GroupCompanyDetailDto(
    Guid Id,
    string Name,
    IReadOnlyList<GroupCompanyMemberDto> Members);

public record GroupCompanyMemberDto(
    Guid CompanyId,
    string CompanyName,
    int SortOrder);

public record SaveGroupCompanyRequest(
    string Name,
    IReadOnlyList<Guid> CompanyIds);
