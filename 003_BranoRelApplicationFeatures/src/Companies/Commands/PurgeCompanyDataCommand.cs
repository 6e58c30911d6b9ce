using System;
using FluentValidation;
using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.Companies.Dtos;

namespace BranoRel.Application.Features.Companies.Commands;

/// <summary>
/// Command to purge/close historical transactions (vouchers) prior to a specified cut-off date.
/// 
/// <para>
/// <b>Data Optimization Strategy:</b><br/>
/// To keep your operational database high-performing and light, year-end closing supports custom purging.
/// Transactions prior to the cut-off date are permanently erased, but audit-consistent closing balances
/// and inventory stock/average rates are computed and bound as opening balances for the new active period.
/// </para>
/// <para>
/// <b>Data Safety Guarantee:</b><br/>
/// To prevent accidental major loss, the command verifies secondary confirmation verification (tenant company name match)
/// inside the server CQRS domain.
/// </para>
/// </summary>
/// <param name="CompanyId">Target tenant company unique identifier.</param>
/// <param name="CutOffDate">Purge cut-off date (starting boundary of active data).
/// Vouchers and transaction subledger allocations dated prior to this date will be fully removed.</param>
/// <param name="ConfirmationCompanyName">Secondary safety verification string (must exactly match target company's entity Name).</param>
public record PurgeCompanyDataCommand(Guid CompanyId, DateOnly CutOffDate, string ConfirmationCompanyName) : IRequest<PurgeCompanyDataResultDto>, ICompanyScopedRequest;

public class PurgeCompanyDataCommandValidator : AbstractValidator<PurgeCompanyDataCommand>
{
    public PurgeCompanyDataCommandValidator()
    {
        // NotEmpty rejects Guid.Empty.
        RuleFor(x => x.CompanyId).NotEmpty();
        // NotEmpty rejects default(DateOnly), so an unset cut-off date fails validation.
        RuleFor(x => x.CutOffDate).NotEmpty();
        // This rule only requires a value. Whether it matches the company name is not checked
        // here.
        RuleFor(x => x.ConfirmationCompanyName).NotEmpty().WithMessage("You must enter the exact company name to confirm data purge.");
    }
}
