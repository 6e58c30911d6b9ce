/*
 * Carries only an optional reason; a null Reason is allowed by its type.
 */
using FluentValidation;
using MediatR;

namespace BranoRel.Application.Features.BankReconciliation;

public record MarkNotCreditedRequest(string? Reason);
