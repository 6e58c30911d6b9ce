/*
 * Request for one ledger's statement within one company between FromDate and ToDate, answered with
 * a LedgerStatementDto. IncludeGrossProfit defaults to false, and the record implements
 * ICompanyScopedRequest.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Security;
using BranoRel.Application.Features.Reports.Common;
using BranoRel.Application.Features.Reports.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Reports.Queries;

public record GetLedgerStatementQuery(
    Guid CompanyId,
    Guid LedgerId,
    DateOnly FromDate,
    DateOnly ToDate,
    bool IncludeGrossProfit = false
) : IRequest<LedgerStatementDto>, ICompanyScopedRequest;
