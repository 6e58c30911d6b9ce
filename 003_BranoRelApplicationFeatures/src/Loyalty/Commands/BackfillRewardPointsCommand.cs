/*
 * Declares a company-scoped MediatR request to backfill reward points, and the result record
 * holding its enabled flag and voucher counts.
 */
using BranoRel.Application.Common.Interfaces;
using MediatR;

namespace BranoRel.Application.Features.Loyalty.Commands;

public record BackfillRewardPointsCommand(Guid CompanyId) : IRequest<BackfillRewardPointsResultDto>, ICompanyScopedRequest;

public record BackfillRewardPointsResultDto(bool IsEnabled, int CandidateVouchers, int Accrued, int SkippedNoPoints);
