using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Groups;

namespace BranoRel.Application.Features.GroupCompanies;

/// <summary>A group report is read from a group company like any report.</summary>
public interface IGroupReportRequest : ICompanyScopedRequest, IAllowedOnGroupCompany
{
    Guid GroupId { get; }

    /// <summary>
    /// The group's own id is what company scoping checks, so the caller must be authorized for the
    /// group company itself.
    /// </summary>
    Guid ICompanyScopedRequest.CompanyId => GroupId;
}
