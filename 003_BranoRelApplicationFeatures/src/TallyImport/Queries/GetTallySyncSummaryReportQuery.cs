using System;
using System.Collections.Generic;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;

namespace BranoRel.Application.Features.TallyImport.Queries;

/// <summary>
/// CQRS Request for generating a comprehensive Tally Synchronization Verification Report.
/// Aggregates configuration settings, company details (GSTIN, FY Start), and sync logs.
/// </summary>
public record GetTallySyncSummaryReportQuery(Guid CompanyId, Guid? LogId = null) : IRequest<TallySyncSummaryReportDto>, ICompanyScopedRequest;

/// <summary>
/// Shape of the verification report; TargetLog is null when no log is selected, and dates are
/// carried as preformatted strings rather than DateTime values.
/// </summary>
public record TallySyncSummaryReportDto(
    Guid CompanyId,
    string CompanyName,
    string? Gstin,
    string FinancialYearFrom,
    string BooksBeginningFrom,
    string GeneratedAtUtc,
    TallySyncConfigurationDto Configuration,
    TallySyncLogDto? TargetLog,
    IReadOnlyList<TallySyncLogDto> RecentLogs,
    string FormattedSummaryText,
    string FullJsonReport
);
