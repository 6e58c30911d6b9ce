/*
 * Carries a company id and file path as a MediatR request for a Tally voucher analysis result,
 * with validation requiring both values.
 */
using System;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using MediatR;
using FluentValidation;

namespace BranoRel.Application.Features.TallyImport.Commands
{
    public record AnalyzeTallyVouchersCommand(Guid CompanyId, string FilePath) : IRequest<TallyVouchersAnalysisDto>, ICompanyScopedRequest;

    public class AnalyzeTallyVouchersCommandValidator : AbstractValidator<AnalyzeTallyVouchersCommand>
    {
        public AnalyzeTallyVouchersCommandValidator()
        {
            // NotEmpty rejects Guid.Empty here.
            RuleFor(x => x.CompanyId).NotEmpty();
            RuleFor(x => x.FilePath).NotEmpty();
        }
    }
}
