using BranoRel.Application.Common;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Common;
using MediatR;

namespace BranoRel.Application.Features.Reports.Queries;

/// <summary>
/// The company's reference date for reports run without an as-of date: the latest approved
/// voucher date up to today, or today when there is none.
/// </summary>
public record GetCompanyDateFeaturesQuery(Guid CompanyId) : IRequest<DateOnly>, ICompanyScopedRequest;

public class GetCompanyDateFeaturesQueryHandler : IRequestHandler<GetCompanyDateFeaturesQuery, DateOnly>
{
    private readonly IApplicationDbContext _db;

    public GetCompanyDateFeaturesQueryHandler(IApplicationDbContext db) => _db = db;

    public Task<DateOnly> Handle(GetCompanyDateFeaturesQuery request, CancellationToken cancellationToken)
        => LedgerBalanceCalculator.GetFinancialYearReferenceDateAsync(_db, request.CompanyId, BusinessClock.Today, cancellationToken);
}
