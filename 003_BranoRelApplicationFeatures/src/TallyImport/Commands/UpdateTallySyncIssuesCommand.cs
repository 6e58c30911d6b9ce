using FluentValidation;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.TallyImport.Dtos;
using MediatR;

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
public record UpdateTallySyncIssuesCommand(
    Guid CompanyId,
    IReadOnlyList<Guid> IssueIds,
    string Action,
    string? Note = null) : IRequest<TallySyncIssueActionResultDto>, ICompanyScopedRequest;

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
