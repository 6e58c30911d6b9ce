/*
 * Declares request bodies for payment proposal endpoints: a batch creation request grouping lines
 * under one paying ledger and proposed date, plus optional remarks or reason for approving or
 * rejecting.
 */
using BranoRel.Application.Common.Models;
using BranoRel.Application.Features.Payments.Commands;
using BranoRel.Application.Features.Payments.Dtos;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BranoRel.Api.Controllers;

public record CreatePaymentProposalsBatchRequest(
    Guid PayFromLedgerId,
    DateOnly ProposedPaymentDate,
    string? Narration,
    IReadOnlyList<CreatePaymentProposalBatchLineRequest> Lines);

public record ApprovePaymentProposalRequest(string? Remarks);

public record RejectPaymentProposalRequest(string? Reason);
