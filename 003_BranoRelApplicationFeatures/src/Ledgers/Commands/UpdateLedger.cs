/*
 * Updates an existing ledger for one company: the validator checks the request's shape, and the
 * handler checks every reference, applies the changes and saves them. The handler loads the ledger
 * by both its id and the company id. It then confirms that the account group and any assigned
 * salesman belong to the same company, and rejects a duplicate name or a conflicting alias. All of
 * these checks throw before SaveChangesAsync, so a rejected request persists nothing. Only then
 * are the entity's setters applied, the changes saved, and the result mapped together with the
 * group's name.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Ledgers.Commands;

public class UpdateLedgerCommandValidator : AbstractValidator<UpdateLedgerCommand>
{
    public UpdateLedgerCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.LedgerId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.AccountGroupId).NotEmpty();
        RuleFor(x => x.OpeningBalance).GreaterThanOrEqualTo(0);
        // The GSTIN pattern is only enforced when a value is given, so null, empty or whitespace
        // input passes validation.
        RuleFor(x => x.Gstin)
            .Matches(@"^\d{2}[A-Z]{5}\d{4}[A-Z]{1}[A-Z\d]{1}[Z]{1}[A-Z\d]{1}$")
            .When(x => !string.IsNullOrWhiteSpace(x.Gstin))
            .WithMessage("GSTIN format is invalid.");
    }
}

public class UpdateLedgerCommandHandler : IRequestHandler<UpdateLedgerCommand, LedgerDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ILedgerMapper _mapper;

    public UpdateLedgerCommandHandler(IApplicationDbContext db, ILedgerMapper mapper)
    {
        _db = db;
        _mapper = mapper;
    }

    public async Task<LedgerDto> Handle(UpdateLedgerCommand request, CancellationToken cancellationToken)
    {
        // Matching on CompanyId as well as Id means a ledger that belongs to another company is
        // reported as not found, not updated.
        var ledger = await _db.Ledgers.FirstOrDefaultAsync(l => l.Id == request.LedgerId && l.CompanyId == request.CompanyId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.Accounting.Ledger), request.LedgerId);

        if (!await _db.AccountGroups.AnyAsync(g => g.Id == request.AccountGroupId && g.CompanyId == request.CompanyId, cancellationToken))
        {
            throw new NotFoundException(nameof(Domain.Entities.Accounting.AccountGroup), request.AccountGroupId);
        }

        if (request.AssignedExecutiveId.HasValue
            && !await _db.Salesmen.AnyAsync(s => s.Id == request.AssignedExecutiveId.Value && s.CompanyId == request.CompanyId, cancellationToken))
        {
            throw new NotFoundException(nameof(Domain.Entities.Accounting.Salesman), request.AssignedExecutiveId.Value);
        }

        // Both names are lowercased and the ledger itself is excluded, so renaming "Cash" to
        // "CASH" is allowed, but it conflicts if a different ledger is already named "cash".
        var nameTaken = await _db.Ledgers.AnyAsync(l => l.Id != request.LedgerId && l.CompanyId == request.CompanyId && l.Name.ToLower() == request.Name.ToLower(), cancellationToken);
        if (nameTaken)
        {
            throw new ConflictException($"A ledger named '{request.Name}' already exists.");
        }

        // Parsing the output of the same Format call that is stored by SetAlias below means the
        // conflict check sees the aliases in their stored form.
        var normalisedAliases = LedgerAliasHelper.Parse(LedgerAliasHelper.Format(request.Aliases));
        await LedgerAliasConflictChecker.EnsureNoConflictAsync(_db, request.CompanyId, request.LedgerId, normalisedAliases, cancellationToken);

        ledger.Rename(request.Name);
        ledger.SetAlias(LedgerAliasHelper.Format(request.Aliases));
        ledger.SetGstRatePercent(request.GstRatePercent);
        ledger.MoveToGroup(request.AccountGroupId);
        ledger.ConfigureBehaviour(request.IsBillWiseTrackingEnabled, request.IsCostCentresApplicable, request.IsInterestApplicable, request.CreditLimit, request.CreditPeriodDays);
        ledger.SetPartyDetails(request.Address, request.State, request.PinCode, request.Gstin, request.GstRegistrationType, request.Pan, request.Email, request.PhoneNumber);
        ledger.SetBankDetails(request.BankName, request.BankAccountNumber, request.BankIfsc, request.BankBranch);
        ledger.SetTdsTcsConfig(
            request.IsTdsDeductable, request.TdsSection, request.TdsRatePercent,
            request.IsTcsCollectable, request.TcsSection, request.TcsRatePercent);
        ledger.SetCrmAndMarketFields(
            request.ContactPerson, request.Country, request.Website, request.Industry,
            request.CrmStatus, request.CustomerSubgroup, request.AssignedExecutive, request.AssignedExecutiveId);
        if (request.IsActive) ledger.Activate(); else ledger.Deactivate();
    // A null RouteId leaves the current route untouched; the existing RouteId is handed to the
    // guard along with the requested one.
    if (request.RouteId.HasValue)
    {
        var routeId = request.RouteId.GetValueOrDefault();
        ledger.SetRoute(await BranoRel.Application.Features.Routes.RouteGuard.ResolveAsync(_db, request.CompanyId, routeId, ledger.RouteId, cancellationToken));
    }
    ledger.SetOpeningBalance(request.OpeningBalance, request.OpeningBalanceType);

        await _db.SaveChangesAsync(cancellationToken);

        // The group was already confirmed to exist for this company, so FirstAsync finds it; it is
        // read only to supply the name for the DTO.
        var group = await _db.AccountGroups.FirstAsync(g => g.Id == request.AccountGroupId, cancellationToken);
    return _mapper.ToDto(ledger, group.Name);
    }
}
