/*
 * Immutable records for bank reconciliation matching: payments, credit lines, scored line
 * candidates and payment-to-line pairs, linked to one another by Guid ids.
 */
using BranoRel.Application.Common.Interfaces;
using BranoRel.Shared.Exceptions;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.BankReconciliation;

public record MatchPayment(Guid Id, decimal Amount, string Reference, DateOnly ReceivedDate);
public record MatchLine(Guid Id, decimal Credit, string Description, string Reference, DateOnly Date);
public record MatchCandidate(Guid LineId, int Score, bool ReferenceMatch);

/// <summary>
/// Pairs one payment with one line by their ids.
/// </summary>
public record AutoMatchPair(Guid PaymentId, Guid LineId);
