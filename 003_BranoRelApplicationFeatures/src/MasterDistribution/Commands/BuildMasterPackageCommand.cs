/*
 * Validates a request to package chosen stock items and ledgers, builds a payload of those masters
 * with MasterPackageBuilder, serializes it to JSON, and sends it on as a
 * CreateMasterPackageCommand through the mediator. The result of that command is returned as this
 * handler's result. The validator rejects requests that choose nothing, and the handler rejects
 * choices that produce an empty payload.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Application.Features.MasterDistribution.Dtos;
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.MasterDistribution.Commands;

/// <summary>
/// Packages the chosen masters (specific rows, or everything) into a master package
/// ready to push to branches.
/// </summary>
public record BuildMasterPackageCommand(
    Guid       CompanyId,
    string     Title,
    /// <summary>Target branch, or null to fan out to every branch.</summary>
    Guid?      TargetBranchId,
    bool       AllStockItems,
    /// <summary>Specific stock items when <see cref="AllStockItems"/> is false.</summary>
    List<Guid>? StockItemIds,
    bool       AllLedgers,
    /// <summary>Specific ledgers when <see cref="AllLedgers"/> is false.</summary>
    List<Guid>? LedgerIds) : IRequest<MasterDistributionPackageDto>, ICompanyScopedRequest;

public class BuildMasterPackageCommandValidator : AbstractValidator<BuildMasterPackageCommand>
{
    public BuildMasterPackageCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Title).NotEmpty().MaximumLength(250);
        // Passes when either "all" flag is set or either ID list has entries, with a null list
        // counted as zero; for example, both flags false, StockItemIds null and LedgerIds empty
        // fails with the message below.
        RuleFor(x => x)
            .Must(x => x.AllStockItems || x.AllLedgers ||
                       (x.StockItemIds?.Count ?? 0) > 0 || (x.LedgerIds?.Count ?? 0) > 0)
            .WithMessage("Choose at least one stock item or ledger to send.");
    }
}

public class BuildMasterPackageCommandHandler
    : IRequestHandler<BuildMasterPackageCommand, MasterDistributionPackageDto>
{
    private readonly BranoRel.Application.Common.Interfaces.IApplicationDbContext _db;
    /// <summary>
    /// Used only to dispatch CreateMasterPackageCommand, so that command's pipeline also runs for
    /// the nested request.
    /// </summary>
    private readonly ISender                      _sender;

    public BuildMasterPackageCommandHandler(
        BranoRel.Application.Common.Interfaces.IApplicationDbContext db,
        ISender                      sender)
    {
        _db = db;
        _sender = sender;
    }

    public async Task<MasterDistributionPackageDto> Handle(
        BuildMasterPackageCommand request,
        CancellationToken cancellationToken)
    {
        var payload = await MasterPackageBuilder.BuildAsync(
            _db,
            request.CompanyId,
            request.AllStockItems,
            request.StockItemIds,
            request.AllLedgers,
            request.LedgerIds,
            cancellationToken);

        // A request that passes validation can still yield an empty payload, so this check stops
        // an empty package from being created.
        if (payload.StockItems.Count == 0 && payload.Ledgers.Count == 0)
            throw new ValidationException("Nothing to send: none of the chosen masters exist in this company.");

        // The serialized payload becomes the package body; TargetBranchId is passed through
        // unchanged, including null.
        var json = SyncJson.Serialize(payload);

        // Reuse CreateMasterPackageCommand rather than duplicating its package logic here.
        return await _sender.Send(new CreateMasterPackageCommand(
            request.CompanyId,
            request.Title,
            json,
            request.TargetBranchId), cancellationToken);
    }
}
