using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MasterDistribution.Commands;

/// <summary>
/// Branch calls back after importing a downloaded master package:
/// <c>Success=true</c> once applied locally, <c>Success=false</c> with a reason if the
/// import failed. We only honour an ack for a delivery row addressed to the calling branch.
/// </summary>
public record AcknowledgeMasterDeliveryCommand(
    Guid   CompanyId,
    Guid   BranchId,
    Guid   PackageId,
    bool   Success,
    string? ErrorMessage = null) : IRequest<bool>, ICompanyScopedRequest;

/// <summary>
/// Handles a branch's import result for one package. The delivery row is looked up by company,
/// branch and package together, so a branch cannot touch another branch's row.
/// </summary>
public class AcknowledgeMasterDeliveryCommandHandler
    : IRequestHandler<AcknowledgeMasterDeliveryCommand, bool>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService   _currentUser;

    public AcknowledgeMasterDeliveryCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser)
    {
        _db = db;
        _currentUser = currentUser;
    }

    public async Task<bool> Handle(
        AcknowledgeMasterDeliveryCommand request,
        CancellationToken cancellationToken)
    {
        // Branch caller must acknowledge their own deliveries only.
        await BranchCallerGuard.EnsureAsync(_db, _currentUser, request.CompanyId, request.BranchId, cancellationToken);

        var delivery = await _db.MasterBranchDeliveries
            .FirstOrDefaultAsync(d =>
                d.CompanyId == request.CompanyId &&
                d.BranchId  == request.BranchId  &&
                d.PackageId == request.PackageId,
                cancellationToken);

        // No matching row means this package was never addressed to this branch; that is reported
        // as not found rather than silently ignored.
        if (delivery is null)
            throw new NotFoundException(nameof(MasterBranchDelivery), $"{request.BranchId}:{request.PackageId}");

        var now = DateTimeOffset.UtcNow;
        // A failure with a null, empty or whitespace message still records a fixed reason, so a
        // failed delivery never carries a blank reason.
        if (request.Success)
            delivery.MarkAcknowledged(now);
        else
            delivery.MarkFailed(string.IsNullOrWhiteSpace(request.ErrorMessage)
                ? "Import failed at branch"
                : request.ErrorMessage.Trim());

        // The state change only persists here; returning true follows a successful save.
        await _db.SaveChangesAsync(cancellationToken);
        return true;
    }
}
