/*
 * Returns a company's TCS Payable ledger as a DTO, creating it when it is missing. The validator
 * rejects an empty company id. The handler passes only its own ledger name to the static helper on
 * the TDS handler, so both commands share one lookup-or-create path.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Common.Mappings;
using BranoRel.Application.Features.Ledgers.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.Ledgers.Commands;

public record EnsureTcsPayableLedgerCommand(Guid CompanyId) : IRequest<LedgerDto>, ICompanyScopedRequest;

public class EnsureTcsPayableLedgerCommandValidator : AbstractValidator<EnsureTcsPayableLedgerCommand>
{
    public EnsureTcsPayableLedgerCommandValidator() =>
        RuleFor(x => x.CompanyId).NotEmpty();
}

public class EnsureTcsPayableLedgerCommandHandler(IApplicationDbContext db, ILedgerMapper mapper)
    : IRequestHandler<EnsureTcsPayableLedgerCommand, LedgerDto>
{
    /// <summary>
    /// The helper matches this name case-insensitively, so an existing ledger with any casing is
    /// reused and no duplicate is made.
    /// </summary>
    public const string LedgerName = "TCS Payable";

    private readonly IApplicationDbContext _db = db;
    private readonly ILedgerMapper _mapper = mapper;

    public Task<LedgerDto> Handle(EnsureTcsPayableLedgerCommand request, CancellationToken cancellationToken) =>
        EnsureTdsPayableLedgerCommandHandler.EnsureDutiesAndTaxesLedgerAsync(
            _db, _mapper, request.CompanyId, LedgerName, cancellationToken);
}
