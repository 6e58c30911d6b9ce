using BranoRel.Application.Common.Interfaces;
using BranoRel.Application.Features.BranchSync.Policy;
using BranoRel.Domain.Entities.MultiBranch;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Decision = BranoRel.Application.Features.BranchSync.HqDashboard.DecisionScope;

namespace BranoRel.Application.Features.BranchSync.HqDashboard;

/// <summary>One product's row in the ABC analysis of recent sales: its rank by value, its share
/// and cumulative share of the total, and its class.</summary>
public sealed record AbcRowDto(
    int Rank, Guid Id, string Name, string Group,
    decimal Value, decimal Quantity, decimal SharePercent, decimal CumulativePercent, string Class);
