using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Application.Features.BranchSync.Services;
using BranoRel.Application.Features.MasterDistribution.Dtos;
using BranoRel.Domain.Entities.MultiBranch;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.MasterDistribution.Commands;

/// <summary>What a "Send to Branches" run produced - the package's number and what went into it.</summary>
public record SendMastersResultDto(Guid PackageId, long PackageNumber, int StockItems, int Ledgers, List<string> Branches);

/// <summary>
/// Send master data from HO to the branches - in one move.
///
/// This is the user-facing button; CreateMasterPackageCommand and PublishMasterPackageCommand are the
/// two halves it does in turn (build, then queue). To publish a package someone built earlier, use
/// PublishMasterPackageCommand.
///
/// A single run builds one package holding both stock items and ledgers.
///
/// Who gets it:
///  - one (or a few) branches ticked -> just those, or
///  - nothing ticked -> every active branch.
/// </summary>
public class SendMastersToBranchesCommandValidator : AbstractValidator<SendMastersToBranchesCommand>
{
    public SendMastersToBranchesCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.Title).MaximumLength(250);

        // Null id lists count as empty. Ticking an "all" flag is enough on its own.
        RuleFor(x => x).Must(x => x.AllStockItems || x.AllLedgers || (x.StockItemIds?.Count ?? 0) > 0 || (x.LedgerIds?.Count ?? 0) > 0)
            .WithMessage("Choose at least one stock item or ledger to send.");
    }
}

public class SendMastersToBranchesCommandHandler : IRequestHandler<SendMastersToBranchesCommand, SendMastersResultDto>
{
    private readonly IApplicationDbContext _db;
    private readonly ISender _sender;
    private readonly ICurrentUserService? _user;

    /// <summary>
    /// With no current user service, the scope check gets null.
    /// </summary>
    public SendMastersToBranchesCommandHandler(IApplicationDbContext db, ISender sender, ICurrentUserService? user = null)
    {
        _db = db;
        _sender = sender;
        _user = user;
    }

    public async Task<SendMastersResultDto> Handle(SendMastersToBranchesCommand request, CancellationToken ct)
    {
        // Which branches this signed-in user may send to: null means no restriction, otherwise only
        // the branches in the returned set.
        var allowed = await BranchScope.AllowedAsync(_db, _user, request.CompanyId, ct);

        // Head office is never a target, even when active.
        var branches = await _db.Branches.AsNoTracking()
            .Where(b => b.CompanyId == request.CompanyId && b.IsActive && !b.IsHeadquarters)
            .Select(b => new { b.Id, b.BranchCode, b.BranchName })
            .ToListAsync(ct);

        // Scope is applied before the tick list is matched, so an out-of-scope tick is caught by
        // the count check below.
        if (allowed != null)
            branches = branches.Where(b => allowed.Contains(b.Id)).ToList();

        var chosen = request.BranchIds;
        var targets = chosen != null && chosen.Count > 0
            ? branches.Where(b => chosen.Contains(b.Id)).ToList()
            : branches;

        // Duplicate ticks are collapsed before comparing, so picking the same branch twice still
        // passes. Any chosen id that was dropped by the active, non-HO or scope filter leaves the
        // counts unequal and fails the whole run.
        if (chosen != null && chosen.Count > 0 && targets.Count != chosen.Distinct().Count())
            throw new ValidationException("One or more of the chosen branches is not active, or not one you work with.");

        // Raised when nothing was ticked and the user's scope leaves no active branch.
        if (targets.Count == 0)
            throw new ValidationException("There is no active branch to send to. Register and activate a branch first.");

        // Both masters travel together in one package.
        var payload = await MasterPackageBuilder.BuildAsync(
            _db, request.CompanyId,
            request.AllStockItems, request.StockItemIds,
            request.AllLedgers, request.LedgerIds, ct);

        // The builder returns only masters that exist in the company, so ids from elsewhere drop
        // out silently. Only an empty result overall is refused.
        if (payload.StockItems.Count == 0 && payload.Ledgers.Count == 0)
            throw new ValidationException("Nothing to send: none of the chosen masters exist in this company.");

        var title = !string.IsNullOrWhiteSpace(request.Title)
            ? request.Title.Trim()
            : $"{payload.StockItems.Count} item(s), {payload.Ledgers.Count} ledger(s) - " +
              DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromMinutes(330)).ToString("dd MMM yyyy HH:mm");

        var json = SyncJson.Serialize(payload);

        // When exactly one branch was explicitly chosen, the package records that branch on itself.
        var package = await _sender.Send(new CreateMasterPackageCommand(
            request.CompanyId, title, json,
            targets.Count == 1 && chosen != null && chosen.Count > 0 ? targets[0].Id : (Guid?)null), ct);

        // Publishing runs only after the package exists. A failure here leaves the built package
        // unpublished.
        await _sender.Send(new PublishMasterPackageCommand(request.CompanyId, package.Id,
            targets.Select(t => t.Id).ToList()), ct);

        return new SendMastersResultDto(package.Id, package.PackageNumber,
            payload.StockItems.Count, payload.Ledgers.Count,
            targets.Select(t => $"{t.BranchCode} - {t.BranchName}").ToList());
    }
}
