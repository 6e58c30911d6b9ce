/*
 * Declares a company-scoped query for a Tally export summary and its result record, which holds
 * voucher counts by status and origin and the latest ERP-entered timestamp.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.TallyImport.Queries;

public record TallyExportSummaryDto(
    int TotalVouchers,
    int Cancelled,
    int NotPosted,
    int PostedImportedFromTally,
    int PostedEnteredInErp,
    DateTimeOffset? LatestEnteredInErpUtc);

public record GetTallyExportSummaryQuery(Guid CompanyId) : IRequest<TallyExportSummaryDto>, ICompanyScopedRequest;
