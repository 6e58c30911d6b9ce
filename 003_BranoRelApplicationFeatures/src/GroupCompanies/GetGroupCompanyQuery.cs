/*
 * Fetches one group company's details by id and hands the loading to GroupCompanyDetailLoader; the
 * query declares itself company-scoped and allowed on group companies.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.GroupCompanies;

public record GetGroupCompanyQuery(Guid GroupId) : IRequest<GroupCompanyDetailDto>, ICompanyScopedRequest, IAllowedOnGroupCompany
{
    /// <summary>
    /// Code that reads the request through ICompanyScopedRequest gets the group's id as the company
    /// id.
    /// </summary>
    Guid ICompanyScopedRequest.CompanyId => GroupId;
}

public class GetGroupCompanyQueryHandler : IRequestHandler<GetGroupCompanyQuery, GroupCompanyDetailDto>
{
    private readonly IApplicationDbContext _db;
    public GetGroupCompanyQueryHandler(IApplicationDbContext db) { _db = db; }

    public Task<GroupCompanyDetailDto> Handle(GetGroupCompanyQuery request, CancellationToken cancellationToken)
        => GroupCompanyDetailLoader.LoadAsync(_db, request.GroupId, cancellationToken);
}
