using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MediatR;
using BranoRel.Application.Features.PaymentApprovals.Dtos;
using BranoRel.Shared.Exceptions;

namespace BranoRel.Application.Features.GroupCompanies;

// ============================================================================
//  Group → Payment decisions: approve and reject several proposals in one go
//
//  Applied in each company's own tenant, through the single-decision
//  commands Payment Approvals runs — so every rule stands where the data
//  lives, and nothing here duplicates a rule.
//
//  PARTIAL APPLICATION is the contract: each item runs on its own under a
//  fresh scope, so a refused or failed item is reported failed for that
//  company while the rest of the batch still applies. We never abort the
//  whole batch.
//
//  GroupId only resolves which companies the group currently has; an item
//  whose company is not a member is reported failed without being run.
// ============================================================================
/// <summary>
/// Applies approve/reject decisions item by item, each through that company's
/// own single-decision command under its own scope, and returns every item's
/// outcome in request order. Any throw ending an item is caught here and
/// turned into that item's failed result; unexpected ones are also logged.
/// OperationCanceledException alone propagates.
/// </summary>
public sealed class GroupPaymentDecisionRunner
{
    // At most this many distinct proposals per batch.
    public const int MaxItems = 100;

    /// <summary>
    /// The text repeats the bounds of ItemsOk; changing MaxItems means changing this message too.
    /// </summary>
    internal const string ItemsMessage = "Choose between 1 and 100 different payment proposals.";

    private readonly IGroupReportRunner _runner;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<GroupPaymentDecisionRunner> _logger;

    public GroupPaymentDecisionRunner(
        IGroupReportRunner runner, IServiceScopeFactory scopes, ILogger<GroupPaymentDecisionRunner> logger)
    {
        _runner = runner;
        _scopes = scopes;
        _logger = logger;
    }

    /// <summary>
    /// Sends the built request for each item under its own scope, in request
    /// order.
    /// </summary>
    public async Task<IReadOnlyList<GroupPaymentActionResultDto>> RunAsync(
        Guid groupId,
        IReadOnlyList<GroupPaymentItem> items,
        Func<GroupPaymentItem, IRequest<PaymentProposalDto>> build,
        CancellationToken ct)
    {
        // Membership is checked against the group as loaded now, not against what the caller saw
        // when choosing items.
        var group = await _runner.LoadAsync(groupId, ct);
        var memberIds = group.Members.Select(m => m.CompanyId).ToHashSet();
        var results = new List<GroupPaymentActionResultDto>(items.Count);
        foreach (var item in items)
        {
            // Checked between items so a cancelled batch stops before the next item; items already
            // applied stay applied.
            ct.ThrowIfCancellationRequested();
            if (!memberIds.Contains(item.CompanyId))
            {
                // A non-member item is recorded failed without ever reaching the company's
                // command.
                results.Add(new GroupPaymentActionResultDto(item.CompanyId, item.ProposalId, false,
                    "This company is not part of the group.", null));
                continue;
            }
            try
            {
                // A fresh scope per item keeps one item's scoped state, such as its company
                // tenant, from carrying into the next.
                using var scope = _scopes.CreateScope();
                var sender = scope.ServiceProvider.GetRequiredService<ISender>();
                var dto = await sender.Send(build(item), ct);
                results.Add(new GroupPaymentActionResultDto(item.CompanyId, item.ProposalId, true, null, dto));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                results.Add(new GroupPaymentActionResultDto(
                    item.CompanyId, item.ProposalId, false, MessageFor(ex), null));
                // Validation and business exceptions are normal refusals and are only reported;
                // anything else is also logged.
                if (!IsExpected(ex))
                    _logger.LogWarning(ex,
                        "Group payment decision failed for proposal {ProposalId} of company {CompanyId} in group {GroupId}.",
                        item.ProposalId, item.CompanyId, groupId);
            }
        }
        return results;
    }

    /// <summary>
    /// Must list the same exception types MessageFor shows verbatim, so logging and user messages
    /// agree.
    /// </summary>
    private static bool IsExpected(Exception ex) =>
        ex is ValidationException or AppException;

    /// <summary>
    /// The outcome a user can be shown for these exceptions: a validation
    /// failure joins its distinct error messages (or uses its own message
    /// when it carries none), business/access exceptions are shown as they
    /// are. Anything unexpected gets a generic line.
    /// </summary>
    internal static string MessageFor(Exception ex) => ex switch
    {
        ValidationException v when v.Errors.Any() =>
            string.Join(" ", v.Errors.Select(e => e.ErrorMessage)
                .Where(m => !string.IsNullOrWhiteSpace(m)).Distinct()),
        ValidationException v => v.Message,
        AppException => ex.Message,
        _ => "This proposal could not be processed. Please try again.",
    };

    /// <summary>
    /// Request shape: at least one item, at most <see cref="MaxItems"/>,
    /// every company and proposal present, and no proposal repeated — a
    /// repeat would apply twice in one go (the second failing as already
    /// decided), which a group batch never intends.
    /// </summary>
    internal static bool ItemsOk(IReadOnlyList<GroupPaymentItem>? items)
    {
        // Null, empty and more than MaxItems all fail here; for example 101 items is rejected
        // before any run.
        if (items is not { Count: > 0 and <= MaxItems }) return false;
        // Duplicates are judged by proposal id alone, so the same proposal under two company ids
        // is still refused.
        return items.All(i => i.CompanyId != Guid.Empty && i.ProposalId != Guid.Empty)
            && items.Select(i => i.ProposalId).Distinct().Count() == items.Count;
    }
}
