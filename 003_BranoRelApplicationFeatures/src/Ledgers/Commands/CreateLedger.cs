/*
 * Creates one ledger for a company and returns it as a DTO. The validator checks the request's
 * shape first. The handler then confirms that the account group, and any assigned executive,
 * belong to the same company. It rejects a name already used in that company, ignoring case, and
 * rejects conflicting aliases. It builds the Ledger through its setter methods, attaches a route
 * if one is given, and saves. Finally it reads the group's name to fill the returned DTO.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Ledgers.Dtos;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Shared.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Ledgers.Commands;

public class CreateLedgerCommandValidator : AbstractValidator<CreateLedgerCommand>
{
    public CreateLedgerCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.AccountGroupId).NotEmpty();
        // Negative opening balances are rejected, so zero is the smallest amount allowed.
        RuleFor(x => x.OpeningBalance).GreaterThanOrEqualTo(0);
        // The format check runs only when Gstin has non-whitespace content, so a null, empty or
        // blank GSTIN passes validation.
        RuleFor(x => x.Gstin)
            .Matches("^\\d{2}[A-Z]{5}\\d{4}[A-Z]{1}[A-Z\\d]{1}[Z]{1}[A-Z\\d]{1}$")
            .When(x => !string.IsNullOrWhiteSpace(x.Gstin))
            .WithMessage("GSTIN format is invalid.");
    }
}

public class CreateLedgerCommandHandler : IRequestHandler<CreateLedgerCommand, LedgerDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ILedgerMapper _mapper;

    public CreateLedgerCommandHandler(IApplicationDbContext db, ILedgerMapper mapper)
    {
        _db = db;
        _mapper = mapper;
    }

    public async Task<LedgerDto> Handle(CreateLedgerCommand request, CancellationToken cancellationToken)
    {
        // Matching on both Id and CompanyId means a group that exists but belongs to another
        // company is reported as not found.
        var group = await _db.AccountGroups.AnyAsync(
            g => g.Id == request.AccountGroupId && g.CompanyId == request.CompanyId,
            cancellationToken);

        if (!group)
            throw new NotFoundException(nameof(AccountGroup), request.AccountGroupId);

        // The executive is checked only when an id is supplied, with the same company scoping as
        // the account group.
        if (request.AssignedExecutiveId.HasValue)
        {
            var salesman = await _db.Salesmen.AnyAsync(
                s => s.Id == request.AssignedExecutiveId.Value && s.CompanyId == request.CompanyId,
                cancellationToken);
            if (!salesman)
                throw new NotFoundException(nameof(Salesman), request.AssignedExecutiveId.Value);
        }

        // Both sides are lowercased, so "Cash" and "cash" clash within one company; ledgers of
        // other companies are not considered.
        var duplicate = await _db.Ledgers.AnyAsync(
            l => l.CompanyId == request.CompanyId && l.Name.ToLower() == request.Name.ToLower(),
            cancellationToken);

        if (duplicate)
            throw new ConflictException($"A ledger named '{request.Name}' already exists.");

        var requestedAliases = LedgerAliasHelper.Parse(LedgerAliasHelper.Format(request.Aliases));
        await LedgerAliasConflictChecker.EnsureNoConflictAsync(_db, request.CompanyId, null, requestedAliases, cancellationToken);

        var ledger = new Ledger(
            request.CompanyId,
            request.Name,
            request.AccountGroupId,
            request.OpeningBalance,
            request.OpeningBalanceType);

        ledger.SetAlias(LedgerAliasHelper.Format(request.Aliases));
        ledger.SetGstRatePercent(request.GstRatePercent);
        ledger.ConfigureBehaviour(
            request.IsBillWiseTrackingEnabled,
            request.IsCostCentresApplicable,
            request.IsInterestApplicable,
            request.CreditLimit,
            request.CreditPeriodDays);
        ledger.SetPartyDetails(
            request.Address,
            request.State,
            request.PinCode,
            request.Gstin,
            request.GstRegistrationType,
            request.Pan,
            request.Email,
            request.PhoneNumber);
        ledger.SetBankDetails(request.BankName, request.BankAccountNumber, request.BankIfsc, request.BankBranch);
        ledger.SetTdsTcsConfig(
            request.IsTdsDeductable,
            request.TdsSection,
            request.TdsRatePercent,
            request.IsTcsCollectable,
            request.TcsSection,
            request.TcsRatePercent);
        ledger.SetCrmAndMarketFields(
            request.ContactPerson,
            request.Country,
            request.Website,
            request.Industry,
            request.CrmStatus,
            request.CustomerSubgroup,
            request.AssignedExecutive,
            request.AssignedExecutiveId);

        // A RouteId of Guid.Empty is treated the same as no route. Only a non-empty id is resolved
        // through RouteGuard and set on the ledger.
        if (request.RouteId is { } routeId && routeId != Guid.Empty)
            ledger.SetRoute(await BranoRel.Application.Features.Routes.RouteGuard.ResolveAsync(_db, request.CompanyId, routeId, null, cancellationToken));

        // Every check above runs before Add, so a thrown exception leaves no new ledger tracked
        // for saving.
        _db.Ledgers.Add(ledger);
        await _db.SaveChangesAsync(cancellationToken);

        var groupName = await _db.AccountGroups
            .Where(g => g.Id == request.AccountGroupId)
            .Select(g => g.Name)
            .FirstAsync(cancellationToken);

        return _mapper.ToDto(ledger, groupName);
    }
}
