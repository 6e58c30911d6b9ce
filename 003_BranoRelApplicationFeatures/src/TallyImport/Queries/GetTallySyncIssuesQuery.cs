using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using BranoRel.Domain.Entities.Accounting;

namespace BranoRel.Application.Features.TallyImport.Queries;

/// <summary>
/// Skip and Take page the issue list, 200 rows per page by default; null filters are meant as no
/// filter.
/// </summary>
public record GetTallySyncIssuesQuery(
    Guid CompanyId,
    string? Status = null,
    string? Kind = null,
    DateOnly? From = null,
    DateOnly? To = null,
    string? Search = null,
    int Skip = 0,
    int Take = 200) : IRequest<TallySyncIssueListDto>, ICompanyScopedRequest;
