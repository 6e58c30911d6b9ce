using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>
/// Renames a group company and replaces its member list. <paramref name="CompanyIds"/> is
/// the complete new set; list order becomes the member sort order. Members that drop out
/// of the list are removed.
/// </summary>
public record UpdateGroupCompanyCommand(
    Guid GroupId,
    string Name,
    IReadOnlyList<Guid> CompanyIds) : IRequest<GroupCompanyDetailDto>, ICompanyScopedRequest, IAllowedOnGroupCompany
{
    /// <summary>
    /// The group itself is the scoped company, so scope checks run against the group being edited.
    /// </summary>
    Guid ICompanyScopedRequest.CompanyId => GroupId;
}
