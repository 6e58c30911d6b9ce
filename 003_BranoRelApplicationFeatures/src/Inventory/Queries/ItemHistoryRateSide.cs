using BranoRel.Application.Common.Interfaces;
using BranoRel.Domain.Entities.Accounting;
using BranoRel.Domain.Entities.Inventory;
using BranoRel.Domain.Enums;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace BranoRel.Application.Features.Inventory.Queries;

/// <summary>The per-item rate basis. The history table + chart show one
/// stream per basis — never blended.
/// </summary>
public enum ItemHistoryRateSide
{
    /// <summary>
    /// Sales and purchase rates stay in separate streams and are never blended.
    /// </summary>
    Sales,
    Purchase
}
