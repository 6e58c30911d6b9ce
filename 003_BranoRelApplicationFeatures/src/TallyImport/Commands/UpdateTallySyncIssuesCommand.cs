using FluentValidation;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using MediatR;
using Microsoft.EntityFrameworkCore;
using BranoRel.Application.Features.Vouchers.Commands;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Enums;
using BranoRel.Shared.Constants;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.TallyImport.Commands;

/// <summary>
/// Actions available in the Tally sync issue queue. Hard structural findings use
/// Resolve/Dismiss/Reopen; vouchers that exist only in ERP use
/// DeleteVoucher/CancelVoucher/KeepVoucher.
/// </summary>
public static class TallySyncIssueActions
{
    public const string Resolve = "Resolve";
    public const string Dismiss = "Dismiss";
    public const string Reopen = "Reopen";
    public const string DeleteVoucher = "DeleteVoucher";
    public const string CancelVoucher = "CancelVoucher";
    public const string KeepVoucher = "KeepVoucher";

    public static readonly string[] All = { Resolve, Dismiss, Reopen, DeleteVoucher, CancelVoucher, KeepVoucher };

    /// <summary>
    /// Queue kinds that describe a voucher on one side only; these can only be closed by
    /// deleting it from ERP or confirming it should stay.
    /// </summary>
    public static readonly string[] ExtraVoucherKinds = { "NotInTally", "Duplicate", "ErpOnly", "ReplacedInTally" };

    /// <summary>
    /// Case-insensitive, so "notintally" and "NotInTally" both count as an extra-voucher kind.
    /// </summary>
    public static bool IsExtraVoucherKind(string kind)
        => ExtraVoucherKinds.Contains(kind, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Applies a queue action to one or many Tally sync issues. A bulk action that a particular
/// issue cannot take (for example resolving a stock reconciliation row) is skipped for that
/// item and reported in the result rather than failing the whole batch.
/// </summary>
[RequirePermission("Tally.Sync", ResolveCompanyFromProperty = "CompanyId")]
public record UpdateTallySyncIssuesCommand(
    Guid CompanyId,
    IReadOnlyList<Guid> IssueIds,
    string Action,
    string? Note = null,
    Guid? ProfileId = null) : IRequest<TallySyncIssueActionResultDto>, ICompanyScopedRequest;

/// <summary>
/// Validates request shape only; whether an action fits a given issue is settled per item
/// elsewhere.
/// </summary>
public class UpdateTallySyncIssuesCommandValidator : AbstractValidator<UpdateTallySyncIssuesCommand>
{
    public UpdateTallySyncIssuesCommandValidator()
    {
        RuleFor(x => x.CompanyId).NotEmpty();
        RuleFor(x => x.IssueIds)
            .NotEmpty()
            .Must(ids => ids.Count <= 1000).WithMessage("At most 1,000 issues can be updated at once.");
        // Trims and ignores case when checking, so " resolve " passes, but the untrimmed Action is
        // what gets passed on.
        RuleFor(x => x.Action)
            .Must(a => a != null && TallySyncIssueActions.All.Contains(a.Trim(), StringComparer.OrdinalIgnoreCase))
            .WithMessage("Action must be Resolve, Dismiss, Reopen, DeleteVoucher, CancelVoucher or KeepVoucher.");
        // A null Note passes; only notes longer than 500 characters fail.
        RuleFor(x => x.Note).MaximumLength(500);
    }
}

/// <summary>Closes/dismisses (or reopens) the "extra" Tally reconcile issues - vouchers present in ConnectERP but not in Tally.</summary>
public class UpdateTallySyncIssuesCommandHandler
    : IRequestHandler<UpdateTallySyncIssuesCommand, TallySyncIssueActionResultDto>
{
    // server-side ceiling so a stray grid selection cannot fan out into an unbounded
    // batch of irreversible voucher deletes.
    public const int MaxVoucherActions = 500;

    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly ISender _sender;

    public UpdateTallySyncIssuesCommandHandler(
        IApplicationDbContext db,
        ICurrentUserService currentUser,
        ISender sender)
    {
        _db = db;
        _currentUser = currentUser;
        _sender = sender;
    }

    public async Task<TallySyncIssueActionResultDto> Handle(
        UpdateTallySyncIssuesCommand request, CancellationToken ct)
    {
        // First throws if the action is not one of TallySyncIssueActions.All, so an unknown action
        // fails here rather than being silently ignored; the value used afterwards is the
        // canonical constant, not the caller's casing.
        var action = TallySyncIssueActions.All
            .First(a => a.Equals(request.Action.Trim(), StringComparison.OrdinalIgnoreCase));
        // Duplicate ids are removed so the skipped count (requested minus updated) is not inflated
        // by repeats.
        var ids = request.IssueIds.Distinct().ToList();

        // Ids belonging to another company are never loaded, so they count as skipped rather than
        // failing the request.
        var issues = await _db.TallySyncIssues
            .Where(i => i.CompanyId == request.CompanyId && ids.Contains(i.Id))
            .ToListAsync(ct);

        // Vouchers missing from Tally are deleted / cancelled in ConnectERP so both sides agree;
        // "keep" dismisses only the ConnectERP-only cases and never touches a voucher.
        if (action is TallySyncIssueActions.DeleteVoucher
            or TallySyncIssueActions.CancelVoucher or TallySyncIssueActions.KeepVoucher)
        {
            return await HandleVoucherActionAsync(request, action, ids.Count, issues, ct);
        }

        var updated = 0;
        foreach (var issue in issues)
        {
            var open = issue.Status == TallySyncIssueStatuses.Open;
            switch (action)
            {
                // Resolve and Dismiss apply only to open issues and Reopen only to closed ones;
                // anything else is counted as skipped, not reported as a failure.
                case TallySyncIssueActions.Resolve when open:
                    issue.Resolve(string.IsNullOrWhiteSpace(request.Note) ? "Resolved by user" : request.Note, false, _currentUser.UserId);
                    updated++;
                    break;
                case TallySyncIssueActions.Dismiss when open:
                    issue.Dismiss(request.Note, _currentUser.UserId);
                    updated++;
                    break;
                case TallySyncIssueActions.Reopen when !open:
                    issue.Reopen();
                    updated++;
                    break;
            }
        }

        // Nothing is saved when no issue changed state.
        if (updated > 0)
            await _db.SaveChangesAsync(ct);

        return new TallySyncIssueActionResultDto(updated, ids.Count - updated, null);
    }

    /// <summary>
    /// Deletes, cancels or keeps the ConnectERP vouchers behind open "extra voucher" issues
    /// and closes those issues, reporting every issue that could not be handled.
    /// </summary>
    private async Task<TallySyncIssueActionResultDto> HandleVoucherActionAsync(
        UpdateTallySyncIssuesCommand request, string action, int requested,
        List<TallySyncIssue> issues, CancellationToken ct)
    {
        // Voucher-level permissions are checked on top of Tally.Sync, since these actions change
        // vouchers rather than just issue flags.
        if (action == TallySyncIssueActions.DeleteVoucher && !_currentUser.HasPermission(Permissions.Vouchers.Delete))
            throw new ForbiddenException("You do not have permission to delete vouchers.");
        if (action == TallySyncIssueActions.CancelVoucher && !_currentUser.HasPermission(Permissions.Vouchers.Alter))
            throw new ForbiddenException("You do not have permission to cancel vouchers.");

        var failures = new List<TallySyncIssueActionFailureDto>();

        foreach (var issue in issues.Where(i => i.Status != TallySyncIssueStatuses.Open))
            failures.Add(Fail(issue, "This issue is already closed - reopen it first."));

        var open = new List<TallySyncIssue>();
        foreach (var issue in issues.Where(i => i.Status == TallySyncIssueStatuses.Open))
        {
            if (issue.VoucherId is null)
                failures.Add(Fail(issue, "This issue is not linked to a ConnectERP voucher."));
            else if (!TallySyncIssueActions.IsExtraVoucherKind(issue.Kind))
                failures.Add(Fail(issue, "Tally has this voucher (only its type / amount differs) - open the voucher and correct it instead."));
            else
                open.Add(issue);
        }

        // Several issues can point at the same voucher; grouping makes each voucher deleted or
        // cancelled once, and all its issues share that outcome.
        var groups = open.GroupBy(i => i.VoucherId!.Value).ToList();

        // the cap is checked before anything is closed or deleted, so an oversized request
        // fails fast instead of half-processing; "keep" changes no voucher and is not capped.
        if (action != TallySyncIssueActions.KeepVoucher && groups.Count > MaxVoucherActions)
        {
            throw new ValidationAppException(new Dictionary<string, string[]>
            {
                [nameof(request.IssueIds)] = [$"At most {MaxVoucherActions} vouchers can be deleted or cancelled at once."]
            });
        }

        var voucherIds = groups.Select(g => g.Key).ToList();
        // Query filters are bypassed so soft-deleted vouchers are still found and can be told
        // apart from vouchers that were never there.
        var existing = await _db.Vouchers.IgnoreQueryFilters().AsNoTracking()
            .Where(v => v.CompanyId == request.CompanyId && voucherIds.Contains(v.Id))
            .Select(v => new { v.Id, v.IsDeleted, v.Status })
            .ToDictionaryAsync(v => v.Id, ct);

        // "keep" dismisses the flags only; the voucher belongs to the company and stays live.
        var note = string.IsNullOrWhiteSpace(request.Note) ? null : request.Note.Trim();
        var settledVouchers = new List<Guid>();
        var updated = 0;
        foreach (var group in groups)
        {
            ct.ThrowIfCancellationRequested();

            existing.TryGetValue(group.Key, out var voucher);
            // A voucher that is absent or soft-deleted is treated the same: delete and cancel
            // close the issue as already done, keep reports a failure.
            var gone = voucher is null || voucher.IsDeleted;

            if (action == TallySyncIssueActions.KeepVoucher)
            {
                if (gone)
                {
                    failures.AddRange(group.Select(i => Fail(i, "The voucher no longer exists in ConnectERP.")));
                    continue;
                }
                foreach (var issue in group)
                    issue.Dismiss(note ?? "Kept in ConnectERP by user (not in Tally on purpose)", _currentUser.UserId);
                updated += group.Count();
                continue;
            }

            string reason;
            // An already deleted or already cancelled voucher still counts as settled, so its
            // issues close without sending a sub-command.
            if (gone)
                reason = "The voucher was already deleted in ConnectERP";
            else if (action == TallySyncIssueActions.CancelVoucher && voucher!.Status == VoucherStatus.Cancelled)
                reason = "The voucher was already cancelled in ConnectERP";
            else
            {
                // Each voucher runs its own sub-command; a failure is recorded against every issue
                // in its group and the loop goes on to the next voucher.
                string? error;
                if (action == TallySyncIssueActions.DeleteVoucher)
                    error = await TryAsync(() => _sender.Send(new DeleteVoucherCommand(request.CompanyId, group.Key), ct));
                else
                    error = await TryAsync(() => _sender.Send(
                        new CancelVoucherCommand(request.CompanyId, group.Key,
                            note ?? "Not in Tally - cancelled to match Tally (Tally Reconcile Issues)"), ct));

                // Issues for a voucher whose sub-command failed stay open, and that voucher is not
                // added to the settled list.
                if (error is not null)
                {
                    failures.AddRange(group.Select(i => Fail(i, error)));
                    continue;
                }

                reason = action == TallySyncIssueActions.DeleteVoucher
                    ? "Voucher deleted in ConnectERP to match Tally"
                    : "Voucher cancelled in ConnectERP to match Tally";
                if (note is not null) reason += $": {note}";
            }

            foreach (var issue in group)
                issue.Resolve(reason, false, _currentUser.UserId);
            settledVouchers.Add(group.Key);
            updated += group.Count();
        }

        // Close every other open flag on a voucher we just deleted or cancelled: another
        // profile may have flagged it too. "keep" never changed the voucher.
        if (settledVouchers.Count > 0)
        {
            // Issues from this request are excluded here because they were already either resolved
            // above or reported as failures.
            var handledIds = issues.Select(i => i.Id).ToList();
            var why = action == TallySyncIssueActions.DeleteVoucher
                ? "Voucher deleted in ConnectERP" : "Voucher cancelled in ConnectERP";
            var others = await _db.TallySyncIssues
                .Where(i => i.CompanyId == request.CompanyId
                    && i.Status == TallySyncIssueStatuses.Open
                    && i.VoucherId != null && settledVouchers.Contains(i.VoucherId.Value)
                    && !handledIds.Contains(i.Id))
                .ToListAsync(ct);
            foreach (var issue in others)
                issue.Resolve(why, false, _currentUser.UserId);
        }

        // Saved once after the loop, so the issue changes from this request are written together;
        // vouchers changed by sub-commands are not rolled back if this save fails.
        await _db.SaveChangesAsync(ct);
        // The skipped count includes closed, unlinked, not-extra, failed and not-found ids; for
        // example, 10 requested with 7 updated gives 3.
        return new TallySyncIssueActionResultDto(updated, requested - updated, failures);
    }

    /// <summary>Runs a sub-command, translating a business or validation failure into a per-row error.</summary>
    private static async Task<string?> TryAsync(Func<Task> work)
    {
        try
        {
            await work();
            return null;
        }
        catch (ValidationAppException ex)
        {
            // Empty messages are dropped; if none are left, the exception message is used so the
            // row still gets a reason.
            var msgs = ex.Errors.SelectMany(e => e.Value).Where(m => !string.IsNullOrWhiteSpace(m)).ToList();
            return msgs.Count > 0 ? string.Join(" ", msgs) : ex.Message;
        }
        catch (FluentValidation.ValidationException ex)
        {
            var msgs = ex.Errors.Select(e => e.ErrorMessage).Where(m => !string.IsNullOrWhiteSpace(m)).ToList();
            return msgs.Count > 0 ? string.Join(" ", msgs) : ex.Message;
        }
        catch (AppException ex)
        {
            return ex.Message;
        }
        // Business rule violations raised by the domain assembly itself are reported as
        // per-row failures; anything else fails the whole request.
        catch (InvalidOperationException ex) when (
            ex.TargetSite?.DeclaringType?.Assembly.GetName().Name == "BranoRel.Domain")
        {
            return ex.Message;
        }
    }

    private static TallySyncIssueActionFailureDto Fail(TallySyncIssue issue, string reason)
        => new(issue.Id, issue.ErpVoucherNumber, reason);
}
