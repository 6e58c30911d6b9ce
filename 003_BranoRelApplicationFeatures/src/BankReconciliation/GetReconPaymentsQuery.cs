/*
 * A MediatR query for one company's reconciliation payments, with optional filter and search text,
 * answered with a ReconPaymentsResultDto.
 */
using MediatR;
using BranoRel.Application.Common.Interfaces;

namespace BranoRel.Application.Features.BankReconciliation;

public record GetReconPaymentsQuery(Guid CompanyId, string? Filter, string? Search) : IRequest<ReconPaymentsResultDto>, ICompanyScopedRequest;
