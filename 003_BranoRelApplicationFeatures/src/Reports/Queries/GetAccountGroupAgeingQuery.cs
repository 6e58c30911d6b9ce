namespace BranoRel.Application.Features.Reports.Queries;

using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Reports.Dtos;
using MediatR;

/// <summary>
/// Account Group Ageing report — aggregates the Debtor/Creditor Ageing for every ledger
/// that rolls up under a chosen "root" account group, for drill-down into receivables
/// or payables at the group level.
/// </summary>
public record GetAccountGroupAgeingQuery
(
    Guid CompanyId,
    DateOnly? AsOfDate,
    Guid RootAccountGroupId
) : IRequest<AccountGroupAgeingDto>, ICompanyScopedRequest;
