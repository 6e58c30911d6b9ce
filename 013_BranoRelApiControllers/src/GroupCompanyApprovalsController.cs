/*
 * Request bodies that approve or reject group payment items; rejection requires a reason, approval
 * takes optional remarks.
 */
using BranoRel.Application.Features.GroupCompanies;

namespace BranoRel.Api.Controllers;

public record ApproveGroupPaymentsRequest(
    IReadOnlyList<GroupPaymentItem> Items,
    string? Remarks);

public record RejectGroupPaymentsRequest(
    IReadOnlyList<GroupPaymentItem> Items,
    string Reason);
