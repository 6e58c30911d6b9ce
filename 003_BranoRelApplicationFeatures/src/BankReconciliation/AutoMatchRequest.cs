using MediatR;
using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities;

namespace BranoRel.Application.Features.BankReconciliation;

/// <summary>Request for auto-matching — accepts optional BankLedgerId from client.</summary>
public record AutoMatchRequest(Guid? BankLedgerId);
